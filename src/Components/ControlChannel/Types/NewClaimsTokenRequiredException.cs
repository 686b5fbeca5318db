/*
 * Token exception for when a new claims token is needed, carrying message, inner exception and
 * token id.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewClaimsTokenRequiredException : TokenException
{
    public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId) : base(message, innerException, tokenId)
    {
    }
}
