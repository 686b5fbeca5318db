namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>
    /// True for the statuses that mean the user's input was refused: 400 Bad Request,
    /// 401 Unauthorized, 403 Forbidden and 422 Unprocessable Content.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode)
    {
        return statusCode is 400 or 401 or 403 or 422;
    }
}
