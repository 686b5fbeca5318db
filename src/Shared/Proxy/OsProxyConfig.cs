using System;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.Proxy;

public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";

    public bool IsAutoConfigUrlEnabled { get; set; }

    public OsProxyServer HttpProxy { get; set; } = new();

    /// <summary>
    /// The number of configured proxies, of any scheme.
    /// </summary>
    public int TotalProxies { get; set; }

    /// <summary>
    /// A ';'-separated bypass list that may hold "&lt;local&gt;".
    /// </summary>
    public string ProxyOverride { get; set; } = "";

    /// <summary>
    /// The PAC file at AutoConfigUrl when it is enabled, otherwise "". A failed fetch is logged and
    /// gives "", because the callers do not expect an exception.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }

        try
        {
            using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) };
            return client.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            Log.Warn($"Fetching the PAC file '{AutoConfigUrl}' failed: {e.Message}");
            return "";
        }
    }
}
