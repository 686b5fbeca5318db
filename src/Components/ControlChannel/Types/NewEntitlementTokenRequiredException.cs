/*
 * Token exception for when a new entitlement token is needed, carrying message, inner exception
 * and token id.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewEntitlementTokenRequiredException : TokenException
{
    public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId) : base(message, innerException, tokenId)
    {
    }
}
