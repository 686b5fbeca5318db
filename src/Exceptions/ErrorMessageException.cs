namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// An error whose message is meant for the user.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : base(message)
    {
    }

    public ErrorMessageException(string message, string detail) : base(message)
    {
        Detail = detail;
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
        Code = code;
    }

    public string? Detail { get; }

    public int Code { get; }
}
