using System.Runtime.CompilerServices;

namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// "[debugName] Caller: message", where Caller is the calling member's name.
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
    {
        return $"[{debugName}] {caller}: {message}";
    }
}
