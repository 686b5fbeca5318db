using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A token the gateway refused, with the id of that token.
/// </summary>
public abstract class TokenException : Exception
{
    public string TokenId { get; }

    protected TokenException(string message, Exception innerException, string tokenId) : base(message, innerException)
    {
        TokenId = tokenId;
    }
}
