/*
 * Immutable renewal notice. The token id and time left are set only by the constructor.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal
{
    public string TokenId { get; }
    public int TimeLeft { get; }

    public TokenRenewal(string tokenId, int timeLeft)
    {
        TokenId = tokenId;
        TimeLeft = timeLeft;
    }
}
