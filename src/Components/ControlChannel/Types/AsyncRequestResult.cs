using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The result of an async request.
/// </summary>
/// <typeparam name="T">Type of result</typeparam>
public class AsyncRequestResult<T>
{
    /// <summary>
    /// Either field may be null. In ControlChannelRequestHandler.GetResult a non-null Exception
    /// takes precedence over Result.
    /// </summary>
    public readonly Exception? Exception;
    public readonly T? Result;

    public AsyncRequestResult(T? result, Exception? exception)
    {
        Exception = exception;
        Result = result;
    }
}
