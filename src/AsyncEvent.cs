namespace Shared.Client.Logic;

/// <summary>
/// Awaits every handler of an async event in turn; a null event completes at once. An exception
/// from a handler propagates and the handlers after it do not run.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task>? handlers)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (Func<Task> handler in handlers.GetInvocationList().Cast<Func<Task>>())
        {
            await handler().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the first result that is not the default value, so for bool: whether any handler
    /// answered true. Every handler runs either way.
    /// </summary>
    public static async Task<T> InvokeAsync<T>(Func<Task<T>>? handlers)
    {
        T result = default;
        if (handlers is null)
        {
            return result;
        }

        foreach (Func<Task<T>> handler in handlers.GetInvocationList().Cast<Func<Task<T>>>())
        {
            T handlerResult = await handler().ConfigureAwait(false);
            if (EqualityComparer<T>.Default.Equals(result, default))
            {
                result = handlerResult;
            }
        }

        return result;
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? handlers, T arg)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (Func<T, Task> handler in handlers.GetInvocationList().Cast<Func<T, Task>>())
        {
            await handler(arg).ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T1, T2, T3>(Func<T1, T2, T3, Task>? handlers, T1 arg1, T2 arg2, T3 arg3)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (Func<T1, T2, T3, Task> handler in handlers.GetInvocationList().Cast<Func<T1, T2, T3, Task>>())
        {
            await handler(arg1, arg2, arg3).ConfigureAwait(false);
        }
    }
}
