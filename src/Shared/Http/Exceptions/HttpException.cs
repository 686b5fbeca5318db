using System;

namespace Shared.Http.Exceptions;

/// <summary>
/// A response whose status is not a success. Not an IOException: the catch clauses take
/// IOException after it.
/// </summary>
public class HttpException : Exception
{
    public HttpException(int statusCode, string message, string body)
        : base(message)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    /// <summary>
    /// The response body as text, often a JSON error contract.
    /// </summary>
    public string Body { get; }
}
