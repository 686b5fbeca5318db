using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A text link carrying newline-delimited messages. ReadMessageAsync throws IOException once the
/// link is lost or closed.
/// </summary>
public interface ITextMessageCommunication
{
    Task<string> ReadMessageAsync();

    void SendMessage(string message);

    Task SendMessageAsync(string message);
}
