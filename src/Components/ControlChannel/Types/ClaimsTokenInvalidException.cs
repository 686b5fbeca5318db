/*
 * Token exception for an invalid claims token, carrying message, inner exception and token id to
 * TokenException.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class ClaimsTokenInvalidException : TokenException
{
    public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) : base(message, innerException, tokenId)
    {
    }
}
