namespace Shared.Proxy;

/// <summary>
/// Stands for a system without OS proxy settings: it reports none and keeps nothing it is given.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig()
    {
        return new OsProxyConfig();
    }

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}
