namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string PrintClassName(this object value)
    {
        return value?.GetType().Name ?? "null";
    }
}
