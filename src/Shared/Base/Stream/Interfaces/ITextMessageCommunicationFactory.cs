namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Makes a new text link for a site's control channel, called again on every reconnect.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string siteId);
}
