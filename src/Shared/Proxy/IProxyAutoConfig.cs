namespace Shared.Proxy;

/// <summary>
/// The per-user OS proxy settings (PAC URL, manual proxy, bypass list).
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
