namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A user-facing error caused by a failed connection.
/// </summary>
public class IOErrorMessageException : ErrorMessageException
{
    public IOErrorMessageException(string message) : base(message)
    {
    }
}
