/*
 * Three stages of a token's lifetime: valid, expiring and expired.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired,
}
