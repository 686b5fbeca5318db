namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The JSON-RPC error codes of a refused authorization, outside the codes the JSON-RPC library
/// keeps for itself (-32768 to -32000).
/// </summary>
public enum AuthorizeError
{
    ClaimsTokenInvalid = -33001,
    NewClaimsTokenRequired = -33002,
    NewEntitlementTokenRequired = -33003,
    InvalidDeviceClaims = -33004,
}
