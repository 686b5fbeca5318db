namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A failover to another collective is pending, so the login in progress is abandoned.
/// </summary>
public class CollectiveFailoverPendingException : Exception
{
}
