namespace Shared.Vpn;

/// <summary>
/// A tunnel device that a driver host drives. Nothing in the program calls it through this
/// interface yet, so it has no members; the host adds the ones it calls.
/// </summary>
public interface IVpnDevice
{
}
