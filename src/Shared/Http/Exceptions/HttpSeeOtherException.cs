namespace Shared.Http.Exceptions;

public class HttpSeeOtherException : HttpException
{
    public HttpSeeOtherException(string message, string body)
        : base(303, message, body)
    {
    }
}
