/*
 * Immutable removal notice that holds the reason given to its constructor.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionRemoved
{
    public string Reason { get; }

    public SessionRemoved(string reason)
    {
        Reason = reason;
    }
}
