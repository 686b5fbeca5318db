/*
 * Immutable revocation notice. The token id, reason and time left are set once in the constructor
 * and read-only afterwards.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation
{
    public string TokenId { get; }
    public string Reason { get; }
    public int TimeLeft { get; }

    public TokenRevocation(string tokenId, string reason, int timeLeft)
    {
        TokenId = tokenId;
        Reason = reason;
        TimeLeft = timeLeft;
    }
}
