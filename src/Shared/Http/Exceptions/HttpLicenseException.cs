namespace Shared.Http.Exceptions;

/// <summary>
/// 402: the controller's licensed-user limit is reached.
/// </summary>
public class HttpLicenseException : HttpException
{
    public HttpLicenseException(string message, string body)
        : base(402, message, body)
    {
    }
}
