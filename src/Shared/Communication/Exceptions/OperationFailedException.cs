using System;

namespace Shared.Communication.Exceptions;

/// <summary>
/// The peer answered, but the operation did not succeed.
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message)
        : base(message)
    {
    }
}
