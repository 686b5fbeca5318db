using System;

namespace Shared.Service.Exceptions;

/// <summary>
/// The identity provider has no service (PLAP) path.
/// </summary>
public class ProviderNotSupportedException : Exception
{
    public ProviderNotSupportedException(string message)
        : base(message)
    {
    }
}
