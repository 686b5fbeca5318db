namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The JSON-RPC error codes of a refused authorization.
/// </summary>
public enum AuthorizeError
{
    ClaimsTokenInvalid = -32001,
    NewClaimsTokenRequired = -32002,
    NewEntitlementTokenRequired = -32003,
    InvalidDeviceClaims = -32004,
}
