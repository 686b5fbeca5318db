namespace Shared.Http.Exceptions;

public class HttpNotAcceptableException : HttpException
{
    public HttpNotAcceptableException(string message, string body)
        : base(406, message, body)
    {
    }
}
