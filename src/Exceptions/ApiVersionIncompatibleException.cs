/*
 * An exception raised with a message and the exception that caused it.
 */
namespace Shared.Client.Logic.Exceptions;

public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
