/*
 * Enumerates the client kinds, numbered in declaration order from zero.
 */
namespace Shared.Client.DeviceClaims;

public enum ClientType
{
    Desktop,
    Web,
    Connector,
    Sso,
    Headless,
}
