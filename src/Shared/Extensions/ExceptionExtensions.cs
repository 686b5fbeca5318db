using System;

namespace Shared.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The message followed by the messages of the inner exceptions, joined by " -> ".
    /// </summary>
    public static string GetMessage(this Exception exception)
    {
        string message = exception.Message;
        for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
        {
            message += " -> " + inner.Message;
        }
        return message;
    }
}
