/*
 * An exception with no data of its own; its type alone names the case.
 */
namespace Shared.Client.Logic.Exceptions;

public class NoEntitlementException : Exception
{
}
