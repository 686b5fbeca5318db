namespace Shared.Proxy;

public class OsProxyServer
{
    public bool IsEnabled { get; set; }

    public string Server { get; set; } = "";

    public int Port { get; set; }
}
