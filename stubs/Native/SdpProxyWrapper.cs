// Stand-in for the native SdpProxy library: the local HTTP proxy and PAC server that carries
// application traffic through the site tunnels. It keeps the gateways, routes, DNS settings and PAC
// script it is given and logs each, reads each gateway tunnel (through the SslWrapper stand-in)
// and calls the control and close callbacks. It listens on no port, serves no PAC file (so the PAC
// callback is never called), only logs the default and no-proxy settings and carries no
// application traffic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long id, nint buf, int len, nint param);

    public delegate void VpnCloseCallback(long id, nint param);

    public delegate void ProxyLogCallback(string message, int level);

    public delegate void ProxyErrorCallback(string message, IntPtr param);

    public delegate void ProxyPacCallback(string pacUrl);

    private const byte VpnTypeCtrl = 250;

    private static long _lastGatewayId;

    private static readonly List<Proxy> _proxies = new();

    private sealed class Gateway
    {
        public long Id;
        public string Name;
        public uint Tunnel;
        public VpnCtrlCallback CtrlCb;
        public IntPtr CtrlParam;
        public VpnCloseCallback CloseCb;
        public IntPtr CloseParam;
    }

    private sealed class Proxy
    {
        public ProxyLogCallback LogCb;
        public ProxyErrorCallback ErrorCb;
        public IntPtr ErrorParam;
        public string CurrentPacScript = "";
        public readonly Dictionary<long, Gateway> Gateways = new();
        public readonly List<(string Addr, string Prefix, long Id)> Routes = new();
        public readonly List<(string Addr, string Prefix, long Id)> ExcludedRoutes = new();
        public readonly List<string> DnsServers = new();
        public readonly List<string> DnsSearchDomains = new();
        public string DnsRewriterServers;
        public string DnsRewriterDomains;
        public bool Stopped;
        public readonly ManualResetEventSlim StopEvent = new();
    }

    public static IntPtr sdp_proxy_new()
    {
        Proxy proxy = new();
        lock (_proxies)
        {
            _proxies.Add(proxy);
        }

        return GCHandle.ToIntPtr(GCHandle.Alloc(proxy));
    }

    /// <summary>
    /// Not a native function: the driver stand-in finds the gateway registered for a site by its
    /// name (the "disconnect" request names a site). -1 when there is none.
    /// </summary>
    public static long FindGateway(string siteName)
    {
        lock (_proxies)
        {
            foreach (Proxy proxy in _proxies)
            {
                lock (proxy)
                {
                    foreach (Gateway gateway in proxy.Gateways.Values)
                    {
                        if (gateway.Name == siteName)
                        {
                            return gateway.Id;
                        }
                    }
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Not a native function: what the proxy holding this site's gateway was given, a line each
    /// ("route A/N", "excluded-route A/N", "dns-server S", "search-domain D", "dns-rewriter S D",
    /// "pac-script TEXT"), so a run or a test can see it. Empty when the site has no gateway.
    /// </summary>
    public static List<string> GetSettings(string siteName)
    {
        long id = FindGateway(siteName);
        Proxy proxy;
        lock (_proxies)
        {
            proxy = _proxies.FirstOrDefault(p => p.Gateways.ContainsKey(id));
        }

        if (proxy == null)
        {
            return new List<string>();
        }

        lock (proxy)
        {
            return proxy.Routes.Where(r => r.Id == id).Select(r => $"route {r.Addr}/{r.Prefix}")
                .Concat(proxy.ExcludedRoutes.Where(r => r.Id == id).Select(r => $"excluded-route {r.Addr}/{r.Prefix}"))
                .Concat(proxy.DnsServers.Select(server => "dns-server " + server))
                .Concat(proxy.DnsSearchDomains.Select(domain => "search-domain " + domain))
                .Append($"dns-rewriter {proxy.DnsRewriterServers} {proxy.DnsRewriterDomains}")
                .Append("pac-script " + proxy.CurrentPacScript)
                .ToList();
        }
    }

    public static void sdp_proxy_free(IntPtr proxy)
    {
        lock (_proxies)
        {
            _proxies.Remove(Get(proxy));
        }

        GCHandle.FromIntPtr(proxy).Free();
    }

    public static void sdp_proxy_set_listen_host(IntPtr proxy, string host)
    {
    }

    public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host)
    {
    }

    public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort firstPort, sbyte count)
    {
    }

    public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort firstPort, sbyte count)
    {
    }

    /// <summary>
    /// level is the caller's log level; the callback's own logging filters.
    /// </summary>
    public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback cb, int level)
    {
        Get(proxy).LogCb = cb;
    }

    public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback cb, IntPtr param)
    {
        Proxy p = Get(proxy);
        p.ErrorCb = cb;
        p.ErrorParam = param;
    }

    public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback cb)
    {
    }

    public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script)
    {
        Change(proxy, p => p.CurrentPacScript = script, $"Current PAC script set ({script?.Length ?? 0} characters)");
    }

    public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script)
    {
        Change(proxy, p => p.CurrentPacScript = script, $"Current PAC script updated ({script?.Length ?? 0} characters)");
    }

    public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostColonPort)
    {
        Info(Get(proxy), "Default proxy: " + hostColonPort);
    }

    public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string regexp)
    {
        Info(Get(proxy), "No-proxy regexp added: " + regexp);
    }

    /// <summary>
    /// Blocks until sdp_proxy_stop; 0 means a normal end.
    /// </summary>
    public static int sdp_proxy_run(IntPtr proxy)
    {
        Proxy p = Get(proxy);
        Info(p, "Proxy running");
        p.StopEvent.Wait();
        Info(p, "Proxy stopped");
        return 0;
    }

    public static void sdp_proxy_stop(IntPtr proxy)
    {
        Proxy p = Get(proxy);
        lock (p)
        {
            p.Stopped = true;
        }

        p.StopEvent.Set();
    }

    /// <summary>
    /// Registers an open tunnel and starts reading it. The result is unique for the process.
    /// </summary>
    public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel,
        VpnCtrlCallback ctrlCb, IntPtr ctrlParam, VpnCloseCallback closeCb, IntPtr closeParam)
    {
        Proxy p = Get(proxy);
        Gateway gateway = new()
        {
            Id = Interlocked.Increment(ref _lastGatewayId),
            Name = name,
            Tunnel = tunnel,
            CtrlCb = ctrlCb,
            CtrlParam = ctrlParam,
            CloseCb = closeCb,
            CloseParam = closeParam
        };
        lock (p)
        {
            p.Gateways[gateway.Id] = gateway;
        }

        Info(p, $"Gateway {gateway.Id} added: site '{name}', ip4 '{ip4}', ip6 '{ip6}', tunnel {tunnel}");
        new Thread(() => ReadTunnel(p, gateway)) { IsBackground = true }.Start();
        return gateway.Id;
    }

    /// <summary>
    /// Unregisters the gateway and its routes without a close callback. It may be called from a
    /// callback on that gateway's own reader thread.
    /// </summary>
    public static void sdp_proxy_del_gateway(IntPtr proxy, long id)
    {
        Proxy p = Get(proxy);
        lock (p)
        {
            p.Gateways.Remove(id);
            p.Routes.RemoveAll(r => r.Id == id);
            p.ExcludedRoutes.RemoveAll(r => r.Id == id);
        }

        Info(p, $"Gateway {id} removed");
    }

    /// <summary>
    /// Forgets every gateway (closing their tunnels, without close callbacks), route and DNS
    /// setting.
    /// </summary>
    public static void sdp_proxy_reset(IntPtr proxy)
    {
        Proxy p = Get(proxy);
        List<Gateway> gateways;
        lock (p)
        {
            gateways = p.Gateways.Values.ToList();
            p.Gateways.Clear();
            p.Routes.Clear();
            p.ExcludedRoutes.Clear();
            p.DnsServers.Clear();
            p.DnsSearchDomains.Clear();
            p.DnsRewriterServers = null;
            p.DnsRewriterDomains = null;
        }

        foreach (Gateway gateway in gateways)
        {
            SslWrapper.shim_disconnect(gateway.Tunnel);
        }

        Info(p, "Proxy reset");
    }

    public static void sdp_proxy_add_route(IntPtr proxy, string addr, string prefixLen, long id)
    {
        Change(proxy, p => p.Routes.Add((addr, prefixLen, id)), $"Route {addr}/{prefixLen} added through gateway {id}");
    }

    public static void sdp_proxy_del_route(IntPtr proxy, string addr, string prefixLen, long id)
    {
        Change(proxy, p => p.Routes.Remove((addr, prefixLen, id)), $"Route {addr}/{prefixLen} removed from gateway {id}");
    }

    public static void sdp_proxy_add_excluded_route(IntPtr proxy, string addr, string prefixLen, long id)
    {
        Change(proxy, p => p.ExcludedRoutes.Add((addr, prefixLen, id)), $"Excluded route {addr}/{prefixLen} added for gateway {id}");
    }

    public static void sdp_proxy_del_excluded_route(IntPtr proxy, string addr, string prefixLen, long id)
    {
        Change(proxy, p => p.ExcludedRoutes.Remove((addr, prefixLen, id)), $"Excluded route {addr}/{prefixLen} removed from gateway {id}");
    }

    public static void sdp_proxy_add_dns_server(IntPtr proxy, string server)
    {
        Change(proxy, p => p.DnsServers.Add(server), "DNS server added: " + server);
    }

    public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain)
    {
        Change(proxy, p => p.DnsSearchDomains.Add(domain), "DNS search domain added: " + domain);
    }

    /// <summary>
    /// serversCsv and encodedDomainsCsv are comma-separated; the domains are the full
    /// "dns.server.&lt;server&gt;.&lt;domain&gt;" entries.
    /// </summary>
    public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string serversCsv, string encodedDomainsCsv)
    {
        Change(proxy, p => (p.DnsRewriterServers, p.DnsRewriterDomains) = (serversCsv, encodedDomainsCsv),
            $"DNS rewriter set up: servers '{serversCsv}', domains '{encodedDomainsCsv}'");
    }

    private static Proxy Get(IntPtr proxy)
    {
        return (Proxy)GCHandle.FromIntPtr(proxy).Target;
    }

    private static void Change(IntPtr proxy, Action<Proxy> change, string message)
    {
        Proxy p = Get(proxy);
        lock (p)
        {
            change(p);
        }

        Info(p, message);
    }

    private static void Info(Proxy proxy, string message)
    {
        proxy.LogCb?.Invoke(message, (int)LogLevel.Info);
    }

    private static bool IsRegistered(Proxy proxy, Gateway gateway)
    {
        lock (proxy)
        {
            return !proxy.Stopped && proxy.Gateways.GetValueOrDefault(gateway.Id) == gateway;
        }
    }

    /// <summary>
    /// Hands each control frame (type 250, whole frame with its 4-byte header) to the control
    /// callback and drops data packets. At the end of the stream the close callback runs, unless
    /// the gateway was removed or the proxy stopped meanwhile. No lock is held during a callback.
    /// </summary>
    private static void ReadTunnel(Proxy proxy, Gateway gateway)
    {
        while (true)
        {
            byte[] frame;
            try
            {
                frame = ReadFrame(gateway.Tunnel);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                if (IsRegistered(proxy, gateway))
                {
                    proxy.ErrorCb?.Invoke($"Gateway {gateway.Id} ('{gateway.Name}'): {e.Message}", proxy.ErrorParam);
                }

                frame = null;
            }

            if (!IsRegistered(proxy, gateway))
            {
                return;
            }

            if (frame == null)
            {
                break;
            }

            if (frame[0] != VpnTypeCtrl)
            {
                proxy.LogCb?.Invoke($"Gateway {gateway.Id}: data packet of {frame.Length} bytes dropped", (int)LogLevel.Debug);
                continue;
            }

            IntPtr buf = Marshal.AllocHGlobal(frame.Length);
            try
            {
                Marshal.Copy(frame, 0, buf, frame.Length);
                gateway.CtrlCb(gateway.Id, buf, frame.Length, gateway.CtrlParam);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        Info(proxy, $"Gateway {gateway.Id} ('{gateway.Name}') closed its tunnel");
        gateway.CloseCb(gateway.Id, gateway.CloseParam);
    }

    /// <summary>
    /// One frame: a control packet (250, subtype, 16-bit big-endian payload length, payload) or an
    /// IPv4/IPv6 packet framed by its own length field. Null at the end of the stream.
    /// </summary>
    private static byte[] ReadFrame(uint tunnel)
    {
        byte[] head = new byte[8];
        if (!ReadFull(tunnel, head, 0, 4))
        {
            return null;
        }

        int have = 4;
        int total;
        if (head[0] == VpnTypeCtrl)
        {
            total = 4 + ((head[2] << 8) | head[3]);
        }
        else if (head[0] >> 4 == 4)
        {
            total = (head[2] << 8) | head[3];
        }
        else if (head[0] >> 4 == 6)
        {
            if (!ReadFull(tunnel, head, 4, 4))
            {
                return null;
            }

            have = 8;
            total = 40 + ((head[4] << 8) | head[5]);
        }
        else
        {
            throw new IOException($"Unknown packet type {head[0]}");
        }

        if (total < have)
        {
            throw new IOException($"Bad packet length {total}");
        }

        byte[] frame = new byte[total];
        Array.Copy(head, frame, have);
        return ReadFull(tunnel, frame, have, total - have) ? frame : null;
    }

    private static bool ReadFull(uint tunnel, byte[] buf, int offset, int count)
    {
        while (count > 0)
        {
            int read = SslWrapper.shim_read(tunnel, buf, offset, count);
            if (read == 0)
            {
                return false;
            }

            offset += read;
            count -= read;
        }

        return true;
    }
}
