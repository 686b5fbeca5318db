namespace Shared.Client.Vpn;

/// <summary>
/// The tunnel driver failed in a way that ends the session.
/// </summary>
public class VpnDriverMalfunctionException : Exception
{
    public VpnDriverMalfunctionException(string message) : base(message)
    {
    }
}
