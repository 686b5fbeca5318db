/*
 * Error text with an optional numeric code that defaults to 0; ToString returns the message, or an
 * empty string when it is null or empty.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage
{
    public ErrorMessage(string message, int code = default)
    {
        Message = message;
        Code = code;
    }

    public string Message { get; }
    public int Code { get; }

    public override string ToString()
    {
        if (!string.IsNullOrEmpty(Message))
        {
            return Message;
        }

        return "";
    }
}
