using System.Collections.Generic;

namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// The items joined by ", " without brackets; a null sequence gives "".
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T> items)
    {
        return items == null ? "" : string.Join(", ", items);
    }
}
