/*
 * Exception for invalid device claims, wrapping the message and the inner exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class InvalidDeviceClaimsException : Exception
{
    public InvalidDeviceClaimsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
