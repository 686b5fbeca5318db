namespace Shared.Http.Exceptions;

public class HttpNotAllowedException : HttpException
{
    public HttpNotAllowedException(string message, string body)
        : base(405, message, body)
    {
    }
}
