/*
 * Manages one VPN site on the proxy side. It picks a gateway, opens a tunnel through the native
 * SslWrapper shim and handles the control messages that arrive on that tunnel. Connect chooses a
 * gateway by health and weight, resolves it, connects and reports status to the owning
 * ProxyVpnDevice. HandleControlPacket then dispatches each control message by subtype,
 * reassembling fragments and unpacking compressed payloads first. Route messages are compared with
 * the stored dynamic route lists and sent to the device as adds and removals, and app-health
 * messages can trigger a reconnect to a healthier gateway. SendTo builds outgoing JSON-RPC control
 * messages, and the tunnel handle, current gateway and fragment state are instance fields shared
 * across these calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using Shared.Ssl;
using Shared.Vpn;
using Shared.Utility.Url;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Proxy
{
    public class VpnProxySite
    {
        // Private Properties
        ProxyVpnDevice _vpnDevice;

        const string _debugName = "VPN Proxy Site";

        /// <summary>
        /// Control header layout used throughout: byte 0 is the type (VpnTypeCtrl), byte 1 the
        /// subtype, and bytes 2-3 a big-endian 16-bit data length that excludes these 4 bytes.
        /// </summary>
        const int CTRL_MSG_HDR_SIZE         = 4;
        /// <summary>
        /// One byte after the control header that names the payload compression (Uncompressed or
        /// ZlibCompression).
        /// </summary>
        const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Fragment header after the control header: byte 4 is the inner subtype, byte 5 the inner
        /// compression, and bytes 6-9 the remaining message length.
        /// </summary>
        const int CTRL_FRAGMENT_HDR_SIZE    = 6;

        /// <summary>
        /// Used by SendTo as the largest whole control message allowed over DTLS; larger ones are
        /// refused rather than fragmented.
        /// </summary>
        const int TLS_RECORD_SIZE           = 16384;

        /// <summary>
        /// 65529 bytes, so the fragment header plus the data still fit in the 16-bit length field
        /// of the control header.
        /// </summary>
        const int MAX_FRAGMENT_DATA_LEN     = 65535-CTRL_FRAGMENT_HDR_SIZE;
        /// <summary>
        /// 65539 bytes: the largest buffer any single outgoing control message needs, header
        /// included.
        /// </summary>
        const int MAX_PACKET_SIZE           = CTRL_MSG_HDR_SIZE+65535;

        const byte VpnTypeCtrl                          = 250;
        const byte VpnSubTypeReady                      = 0;
        const byte VpnSubTypeStatistics                 = 1;
        const byte VpnSubTypePing                       = 2;
        const byte VpnSubTypePong                       = 3;
        const byte VpnSubTypeRulesInPlace               = 4;
        const byte VpnSubTypeRoutes                     = 5;
        const byte VpnSubTypeIpStates                   = 6;
        const byte VpnSubTypeJsonRpc                    = 7;
        const byte VpnSubTypeFragment                   = 8;
        const byte VpnSubTypeAppHealth                  = 9;
        const byte VpnSubTypeExcludedRoutes             = 10;

        const byte Uncompressed                         = 0;
        const byte ZlibCompression                      = 2;

        /// <summary>
        /// Address-family codes found in ROUTES and EXCLUDED ROUTES entries; any other code ends
        /// route parsing.
        /// </summary>
        const byte IpRouteInet4                         = 4;
        const byte IpRouteInet6                         = 6;

        /// <summary>
        /// Native tunnel handle from shim_connect; 0 means no open tunnel, and every shim_write
        /// call goes through this value.
        /// </summary>
        uint _tunnel;
        /// <summary>
        /// Gateway chosen by the last Connect; later control messages update its health counters,
        /// and SendTo reads its protocol.
        /// </summary>
        VpnGateway _currentVpnGateway;
        /// <summary>
        /// Hostname passed to the shim, or empty when the gateway was configured by IP literal.
        /// </summary>
        string _currentHost;
        string _currentIP;
        string _natMode;
        /// <summary>
        /// Set when the gateway reports RULES; cleared on every CloseTunnel.
        /// </summary>
        bool _tunnelRulesReady;

        /// <summary>
        /// Reassembly state for fragmented control messages, kept across calls to
        /// HandleControlPacket. A fragmentPacketPos of 0 means no message is being assembled, and
        /// any fragment error resets both position and buffer.
        /// </summary>
        byte[] fragmentPacket;
        uint fragmentPacketPos;
        uint fragmentTotalLength;
        byte fragmentSubtype;
        byte fragmentCompression;

        /// <summary>
        /// Copies the site configuration. The route and gateway lists are references to the site's
        /// own list objects, so changes to either are visible through both. ProxySiteId starts at
        /// -1 and must be set before route updates are sent to the device.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            _vpnDevice = vpn;
            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();
            this.Name = site.Name;
            this.Ip4 = site.Ip4;
            this.Ip6 = site.Ip6;
            this.Routes = site.Routes;
            this.Gateways = site.Gateways;
            this.ExcludedRoutes = site.ExcludedRoutes;
            this.SpaConfigWithMode = site.SpaConfigWithMode;
            this.EntitlementBasedRouting = site.EntitlementBasedRouting;
            this.ConnectionBrokers = site.ConnectionBrokers;
            this.ProxySiteId = -1;
        }

        // Properties

        private List<string> _dynamicRoutes;
        /// <summary>
        /// Routes learned from ROUTES messages. UpdateDynamicRoutes replaces the whole list, so
        /// callers holding an older reference keep a stale copy.
        /// </summary>
        public List<string> DynamicRoutes { get => _dynamicRoutes; }

        private List<string> _dynamicExcludedRoutes;
        public List<string> DynamicExcludedRoutes { get => _dynamicExcludedRoutes; }

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Ip4")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get;set; }

        [JsonPropertyName("Ip6")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get;set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get;set; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public Client.Spa.SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ConnectionBrokers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ConnectionBrokers { get; set; }

        /// <summary>
        /// Identifier passed to the device's route add and remove calls; -1 until assigned.
        /// </summary>
        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        public uint Tunnel
        {
            get { return _tunnel; }
        }
        // Private methods

        string Lookup(string host)
        {
            IPAddress ipaddr;

            if (IPAddress.TryParse(host, out ipaddr))
            {
                return host;
            }

            try
            {
                IPHostEntry hostEntry;
                DNSLookup.Resolve(host, 10, out hostEntry);

                var rnd = new Random();
                return hostEntry.AddressList[rnd.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
            }
            catch (AggregateException aggrex)
            {
                // Handle marks only SocketExceptions as handled; any other inner exception is
                // rethrown by Handle in a new AggregateException.
                aggrex.Handle((ex) =>
                {
                    if (ex is SocketException)
                    {
                        SslWrapper.shim_log_device($"lookup of {host} failed: {ex.Message}");
                        return true;
                    }

                    return false;
                });
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
            }

            return "";
        }

        /// <summary>
        /// Weighted random choice among gateways that have not failed in the last 30 seconds and
        /// have the fewest unhealthy apps. For example, eligible A with weight 1 and B with weight
        /// 3 give sm 4 and r in 0..3: r 0 returns A because 1 &gt; 0, and r 1 to 3 return B. If no
        /// eligible weight is found, later fallbacks decide.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // The minimum is taken over all gateways, including recently dead ones, so if only a
            // dead gateway has the lowest count, no live gateway may qualify.
            var min = Gateways.Min(gw => gw.AppsUnhealthy);
            int sm = 0;
            foreach (VpnGateway gateway in Gateways)
            {
                if (DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds < 30)
                    continue;

                if (gateway.AppsUnhealthy <= min)
                    sm += gateway.Weight;
            }

            if (sm > 0)
            {
                var rnd = new Random();
                var r = rnd.Next(0, sm);

                // Second pass walks the same filter in the same order, accumulating weights until
                // the running sum passes r, so each gateway's chance is proportional to its
                // weight.
                sm = 0;
                foreach (VpnGateway gateway in Gateways)
                {
                    if (DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds < 30)
                        continue;

                    if (gateway.AppsUnhealthy <= min)
                    {
                        sm += gateway.Weight;
                        if (sm > r)
                            return gateway;
                    }
                }
            }

            // Fallback when nothing qualified: the first gateway that has never failed or was
            // reset by Connect (DeadAt still at MinValue).
            foreach (VpnGateway gateway in Gateways)
            {
                if (gateway.DeadAt == DateTime.MinValue)
                    return gateway;
            }

            // With no unhealthy apps anywhere, the gateway with the oldest failure time is chosen;
            // otherwise the one with the fewest unhealthy apps. On ties Aggregate keeps the
            // earlier gateway in the list.
            if (min == 0)
            {
                //pick the server that was unavailable longest ago
                return Gateways.Aggregate(default(VpnGateway), (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best);
            }
            else
            {
                //pick the healthiest server
                return Gateways.Aggregate(default(VpnGateway), (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
            }
        }

        // Open the tunnel. It's the job of the caller to make sure only
        // one thread calls this for any given site.
        public VpnErrorCode Connect(string p12, string ca)
        {
            // The chosen gateway's health data and failure time are cleared before connecting. A
            // failure below then stamps DeadAt with the current time, so PickGateway skips this
            // gateway for the next 30 seconds.
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);

            // Empty host when the configured name was already an IP literal, because Lookup
            // returned it unchanged. A failed lookup gives an empty IP, which differs from the
            // name, so the name is kept.
            _currentHost = (_currentIP != _currentVpnGateway.Hostname) ?
                _currentVpnGateway.Hostname : "";

            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            _natMode = null;
            // The protocol string selects DTLS or QUIC; any other value sets both flags to false.
            // The SPA fields are passed as null when no SPA configuration exists.
            _tunnel = SslWrapper.shim_connect(
                    Name,
                    _currentHost,
                    _currentIP,
                    _currentVpnGateway.Port,
                    30,
                    true,
                    _currentVpnGateway.Protocol.Equals("dtls"),
                    _currentVpnGateway.Protocol.Equals("quic"),
                    p12,
                    ca,
                    SpaConfigWithMode?.Mode.ToLower(),
                    SpaConfigWithMode?.Name,
                    SpaConfigWithMode?.Key,
                    null,
                    Shared.Utility.Version.ApplicationVersion.Current().Version,
                    ConnectionBrokers,
                    out VpnDriverError error);

            // A non-zero handle returned together with an error is still disconnected and zeroed,
            // so _tunnel is 0 after any failure.
            if (_tunnel == 0 || error.VpnErrorCode != VpnErrorCode.None)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _natMode = null;
                _vpnDevice.SetSiteStatus(
                    Name,
                    null, // deviceId
                    null, // destination
                    null, // virtualIp4
                    VpnSiteStatus.Down,
                    error.VpnErrorCode,
                    null); // natMode
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));
                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // Status here is Connected only; it becomes Up when the gateway later sends a
                // READY control message.
                _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
                _vpnDevice.SetSiteStatus(
                    Name,
                    _currentVpnGateway.Id,
                    _currentHost,
                    _currentIP,
                    VpnSiteStatus.Connected,
                    VpnErrorCode.None,
                    _natMode);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }
            return error.VpnErrorCode;
        }

        /// <summary>
        /// Only logs, and only while a tunnel is open; no state changes here.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));

            // Don't close the tunnel. Parent controls LogoutAll and it will close
            // the tunnel when done.
        }

        /// <summary>
        /// With sendStatus the device is told the site is Down even when no tunnel is open. The
        /// rules flag is always reset. The handle is copied and the field zeroed before the native
        /// disconnect, so this object never holds a handle that has already been passed to
        /// shim_disconnect, and a second call returns early.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _natMode = null;
                _vpnDevice.SetSiteStatus(
                    Name,
                    null, // deviceId
                    null, // destination
                    null, // virtualIp4
                    VpnSiteStatus.Down,
                    VpnErrorCode.None,
                    null); // natMode
            }


            _tunnelRulesReady = false;

            if (_tunnel == 0)
                return;

            Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
            var tunnel = _tunnel;
            _tunnel = 0;
            SslWrapper.shim_disconnect(tunnel);

            if (_natMode != null)
            {
                _natMode = null;
            }
        }

        /// <summary>
        /// Expects the four address bytes in network order. Returns false for the listed special
        /// ranges so those addresses never become dynamic routes. The multicast test masks the high
        /// nibble, so every first byte from 224 to 239 matches.
        /// </summary>
        private static bool IsIP4Routeable(byte[] addr)
        {
            if (addr[0] == 0) // 0.0.0.0/32 - Current network
                return false;
            if (addr[0] == 127) // 127.0.0.0/8 - Loopback
                return false;
            if (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) // 255.255.255.255/32 - Broadcast
                return false;
            if ((addr[0] & 0xf0) == 224) // 224.0.0.0/4 - Multicast
                return false;
            if (addr[0] == 169 && addr[1] == 254) // 169.254.0.0/16 - Link-local
                return false;

            return true;
        }

        /// <summary>
        /// Expects 16 address bytes in network order. The loop finds the first non-zero byte: all
        /// zero gives i 16 (unspecified), and only the last byte set to 1 gives ::1.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 255) // ff00::/8 - Multicast
                return false;
            if (addr[0] == 254 && (addr[1] & 0xc0) == 0x80) // fe80::/10 - Link-local
                return false;
            if (addr[0] == 32 && (addr[1] == 1 || addr[1] == 2)) // 2001::/16 and 2002::/16
                return false;
            int i;
            for (i = 0; i < 16; ++i)
            {
                if (addr[i] != 0)
                    break;
            }
            if (i == 16) // ::/128 - Unspecified address
                return false;
            if (i == 15 && addr[15] == 1) // ::1/128 - Loopback
                return false;

            return true;
        }

        /// <summary>
        /// Dispatches one control message by its subtype byte; byte 0 is not checked. With
        /// checkHeader the 16-bit length in bytes 2-3 must match len exactly; for example, len 10
        /// requires bytes 2-3 to be 0 and 6. Without it, the data length is taken as len minus 4.
        /// The reassembly path depends on this because its rebuilt header has a zero length field
        /// and may exceed 65535 bytes. Unknown subtypes are ignored.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
                return;

            int datalen;
            var subtype = packet[1];

            if (checkHeader)
            {
                datalen = (256 * packet[2]) + packet[3];
                if ((CTRL_MSG_HDR_SIZE + datalen) != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                datalen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (subtype)
            {
                // Marks the site Up with the gateway and NAT mode recorded by Connect.
                case VpnSubTypeReady:
                {
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    _vpnDevice.SetSiteStatus(
                        Name,
                        _currentVpnGateway.Id,
                        _currentHost,
                        _currentIP,
                        VpnSiteStatus.Up,
                        VpnErrorCode.None,
                        _natMode);
                    break;
                }
                case VpnSubTypePing:
                {
                    Log.Debug(_debugName.CreateCallerLog("PING"));
                    // bounce it back
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len, 0);

                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                    break;
                }
                case VpnSubTypePong:
                {
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;
                }
                case VpnSubTypeRulesInPlace:
                {
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;
                }
                case VpnSubTypeJsonRpc:
                {
                    Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                    // At least the compression byte and one payload byte are required.
                    if (datalen < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                        break;
                    }

                    var compression = packet[4];
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                    var decompressed = packet;
                    var msgpos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    // datalen now counts only the payload after the compression byte.
                    --datalen;

                    if (compression == Uncompressed)
                    {
                        // No change...
                    }
                    else if (compression == ZlibCompression)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                        // The unpack buffer is sized at 64 times the compressed length, capped at
                        // Array.MaxLength; the long cast keeps the product from overflowing int.
                        // For example, 1000 compressed bytes get a 64000-byte buffer. A negative
                        // result from shim_unpack counts as failure, and the message is dropped.
                        var decompressed_size = (int)Math.Min((long)datalen * 64, Array.MaxLength);
                        var decompressed_buffer = new byte[decompressed_size];
                        datalen = SslWrapper.shim_unpack(compression, decompressed, msgpos, datalen, decompressed_buffer, decompressed_buffer.Length);
                        if (datalen < 0)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                            break;
                        }
                        decompressed = decompressed_buffer;
                        msgpos = 0;
                    }
                    else
                    {
                        Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                        break;
                    }
                    
                    // The payload is decoded as UTF-8 and passed to the device under this site's
                    // name.
                    _vpnDevice.SendTo(Name, UTF8Encoding.UTF8.GetString(decompressed, msgpos, datalen));

                    break;
                }
                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:
                {
                    Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                    // Route messages are ignored entirely unless the site uses entitlement-based
                    // routing.
                    if (EntitlementBasedRouting == false)
                        break;

                    // An empty body counts as an uncompressed empty route list, which leads
                    // UpdateDynamicRoutes to remove every current dynamic route of this kind.
                    var compression = (datalen > 0) ? packet[4] : Uncompressed;
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                    var decompressed = packet;
                    var msgpos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    var decompressed_len = (datalen > 0) ? datalen - CTRL_COMPRESSION_HDR_SIZE : 0;

                    if (compression == Uncompressed)
                    {
                        // No change
                    }
                    else if (compression == ZlibCompression)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                        var decompressed_size = (int)Math.Min((long)decompressed_len * 64, Array.MaxLength);
                        var decompressed_buffer = new byte[decompressed_size];
                        decompressed_len = SslWrapper.shim_unpack(compression, decompressed, msgpos, decompressed_len, decompressed_buffer, decompressed_buffer.Length);
                        if (decompressed_len < 0)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                            return;
                        }
                        decompressed = decompressed_buffer;
                        msgpos = 0;
                    }
                    else
                    {
                        Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                        break;
                    }

                    var routes = new List<string>();
                    var maxpos = decompressed_len + msgpos;
                    while (msgpos < maxpos)
                    {
                        if (msgpos + (sizeof(byte) * 2) > maxpos)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {msgpos}/{maxpos}"));
                            break;
                        }
                        byte address_family = decompressed[msgpos++];
                        int prefix_len = decompressed[msgpos++];
                        string newroute = null;

                        if (address_family == IpRouteInet4 && prefix_len < 33)
                        {
                            if (msgpos + (sizeof(byte) * 4) > maxpos)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {msgpos}/{maxpos}"));
                                break;
                            }
                            byte[] addr_bytes = new byte[4];
                            Array.Copy(decompressed, msgpos, addr_bytes, 0, 4);
                            // The address bytes are consumed either way; the route is dropped when
                            // the site has no IPv4 address, the prefix is 0, or the address is not
                            // routable.
                            if (Ip4 != null && prefix_len > 0 && IsIP4Routeable(addr_bytes))
                                newroute = (new IPAddress(addr_bytes))?.ToString() + "/" + prefix_len.ToString();
                            msgpos += 4;
                        }
                        else if (address_family == IpRouteInet6 && prefix_len < 129)
                        {
                            if (msgpos + (sizeof(byte) * 16) > maxpos)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {msgpos}/{maxpos}"));
                                break;
                            }
                            byte[] addr_bytes = new byte[16];
                            Array.Copy(decompressed, msgpos, addr_bytes, 0, 16);
                            // Same filter for IPv6: the site needs an IPv6 address, a non-zero
                            // prefix and a routable address.
                            if (Ip6 != null && prefix_len > 0 && IsIP6Routeable(addr_bytes))
                                newroute = (new IPAddress(addr_bytes))?.ToString() + "/" + prefix_len.ToString();
                            msgpos += 16;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                            break;
                        }

                        // Duplicate entries within one message are kept only once.
                        if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                        {
                            routes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }
                    // packet[1] is the original subtype, including for a reassembled message, so
                    // it selects excluded or normal routes correctly even after decompression.
                    UpdateDynamicRoutes(routes, packet[1] == VpnSubTypeExcludedRoutes);
                    break;
                }
                case VpnSubTypeFragment:
                {
                    // More than 11 data bytes are required: the 6-byte fragment header plus at
                    // least 6 payload bytes. Any rejection discards a message under reassembly.
                    if (datalen <= 11)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }
                    // Bytes 6-9 give, big-endian, how many message bytes still follow this
                    // fragment. The sender writes 0 in the last fragment. datalen excludes the
                    // 4-byte header, so the payload is what follows the 6-byte fragment header.
                    var fragLen = GetUInt32(packet, 6);
                    var payloadLen = (uint)(datalen - CTRL_FRAGMENT_HDR_SIZE);
                    // Bytes still needed for the whole message, counting this fragment. For
                    // example, a 100000-byte message sent as 65529 and 34471 gives 34471 + 65529 =
                    // 100000 on the first fragment and 0 + 34471 on the second.
                    ulong remainingLen = (ulong)fragLen + payloadLen;
                    // The first fragment fixes the subtype, compression and total size. The buffer
                    // keeps room for a rebuilt control header and compression byte in front of the
                    // data.
                    if (fragmentPacketPos == 0)
                    {
                        // The total plus the 5 leading bytes must fit in one array; larger
                        // messages are dropped.
                        if (remainingLen > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                        {
                            Log.Debug(_debugName.CreateCallerLog("Too large fragmented packet"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            return;
                        }
                        fragmentSubtype = packet[4];
                        fragmentCompression = packet[5];
                        fragmentTotalLength = (uint)remainingLen;
                        fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + fragmentTotalLength + CTRL_COMPRESSION_HDR_SIZE];
                    }
                    else
                    {
                        // A later fragment must repeat the same subtype and compression, and its
                        // remaining count must equal what is still missing. With the example
                        // above, 100000 minus 65529 must equal 34471.
                        if ((packet[4] != fragmentSubtype) || (packet[5] != fragmentCompression) || ((ulong)(fragmentTotalLength - fragmentPacketPos) != remainingLen))
                        {
                            Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            return;
                        }
                    }
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, payloadLen);
                    fragmentPacketPos += payloadLen;
                    // Once complete, a normal uncompressed-form header is rebuilt so the inner
                    // subtype is handled as if it arrived in one piece.
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[CTRL_MSG_HDR_SIZE] = fragmentCompression;
                        // Recursion! We should only have one supported level of fragmentation, so that
                        // calling with checkHeader=false is safe...
                        HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength, checkHeader: false);
                        // State is cleared after the recursive call returns.
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;
                }
                case VpnSubTypeAppHealth:
                {
                    // App health is only acted on when there is another gateway to switch to.
                    if (Gateways.Count() > 1)
                    {
                        // Exactly 9 data bytes: one leading byte that is skipped, then two
                        // big-endian 32-bit counts, total apps and unhealthy apps.
                        if (datalen == 9)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE+1);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE+5);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;

                            Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                            // A false result asks the device to reconnect this site; PickGateway
                            // will then favor gateways with fewer unhealthy apps.
                            if (!CheckAppHealth())
                            {
                                _vpnDevice.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false when some gateway that has not failed in the last 120 seconds reports
        /// fewer unhealthy apps than the current one. For example, current 3 and another 0 gives
        /// false. Health data older than 600 seconds is cleared first, so stale counts stop
        /// influencing the choice. The current gateway never beats itself because the test uses
        /// strict less-than.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;

            // expire old app health data since proxy usually don't get new if all clients are connected to only one gw
            foreach (var gateway in Gateways)
            {
                if (gateway.AppsHealthTime > DateTime.MinValue && now.Subtract(gateway.AppsHealthTime).TotalSeconds > 600)
                {
                    Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gateway.Id + "'"));
                    gateway.AppsTotal = 0;
                    gateway.AppsUnhealthy = 0;
                    gateway.AppsHealthTime = DateTime.MinValue;
                }
            }

            foreach (VpnGateway gateway in Gateways)
            {
                if (now.Subtract(gateway.DeadAt).TotalSeconds > 120 && gateway.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned integer; for example, 00 00 01 02 gives 258.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return ((uint)x[pos] << 24) | ((uint)x[pos + 1] << 16) | ((uint)x[pos + 2] << 8) | x[pos + 3];
        }

        /// <summary>
        /// Compares the newly received list with the stored list of the same kind. Routes that
        /// disappeared are removed from the device, and new ones are added unless they are already
        /// in the stored list or in the static Routes. The received list then replaces the stored
        /// one, so the next message is compared against it.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            List<string> currentDynamicRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

            // Remove routes that are not needed anymore
            foreach (var route in currentDynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                        _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                    else
                        _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
                }
            }
            // Add routes that we didn't know about
            foreach (var route in routes)
            {
                if (!currentDynamicRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                        _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                    else
                        _vpnDevice.AddSiteRoute(ProxySiteId, route);
                }
            }

            if (excluded)
                _dynamicExcludedRoutes = routes;
            else
                _dynamicRoutes = routes;
        }

        /// <summary>
        /// Wraps the text as a JSON-RPC control message. Payloads over 100 bytes are compressed
        /// when shim_pack returns a positive length into the same space, otherwise they go
        /// uncompressed. Returns true only when every byte was written. For example, a 50-byte
        /// message becomes 55 bytes with length field 0, 51.
        /// </summary>
        public bool SendTo(string msg)
        {
            var payload = Encoding.UTF8.GetBytes(msg);
            var payload_len = payload.Length;
            var message = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + payload_len];
            message[0] = VpnTypeCtrl;
            message[1] = VpnSubTypeJsonRpc;
            message[4] = Uncompressed;
            Buffer.BlockCopy(payload, 0, message, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, payload_len);
            if (payload_len > 100)
            {
                var packed_len = SslWrapper.shim_pack(ZlibCompression, payload, payload_len, message, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, payload_len);
                if (packed_len > 0)
                {
                    payload_len = packed_len;
                    message[4] = ZlibCompression;
                }
            }
            // From here payload_len counts the compression byte, matching the data length in the
            // control header.
            payload_len += CTRL_COMPRESSION_HDR_SIZE;

            bool ret;
            // Over DTLS a message larger than one TLS record is refused outright instead of being
            // fragmented.
            if (payload_len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {payload_len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }
            else if (payload_len > (65535))
            {
                ret = true;
                var pos = 0;
                // Fragments carry the compression code in their header, not at the start of the
                // data, so the compression byte is removed from the count. The receiver puts it
                // back during reassembly.
                payload_len -= CTRL_COMPRESSION_HDR_SIZE;
                var fragment = new byte[MAX_PACKET_SIZE];
                while (pos < payload_len)
                {
                    fragment[0] = VpnTypeCtrl;
                    fragment[1] = VpnSubTypeFragment;
                    // Each fragment takes up to 65529 bytes. For example, 150000 bytes go as
                    // 65529, 65529 and 18942, with remaining counts 84471, 18942 and 0.
                    int fragment_len = payload_len - pos;
                    if (fragment_len > MAX_FRAGMENT_DATA_LEN)
                        fragment_len = MAX_FRAGMENT_DATA_LEN;
                    fragment[2] = (byte)((fragment_len + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragment[3] = (byte)((fragment_len + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragment[4] = VpnSubTypeJsonRpc;
                    fragment[5] = message[4];
                    var remaining_len = payload_len - pos - fragment_len;
                    fragment[6] = (byte)((remaining_len & 0xff000000) >> 24);
                    fragment[7] = (byte)((remaining_len & 0xff0000) >> 16);
                    fragment[8] = (byte)((remaining_len & 0xff00) >> 8);
                    fragment[9] = (byte)(remaining_len & 0xff);
                    Array.Copy(message, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragment_len);
                    // A short write stops the loop and returns false; fragments already sent are
                    // not retracted.
                    if (SslWrapper.shim_write(_tunnel, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment_len, 0) != (CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment_len))
                    {
                        ret = false;
                        break;
                    }
                    pos += fragment_len;
                }
                return ret;
            }
            else
            {
                message[2] = (byte)(payload_len / 256);
                message[3] = (byte)(payload_len % 256);
                ret = SslWrapper.shim_write(_tunnel, message, CTRL_MSG_HDR_SIZE + payload_len, 0) == (CTRL_MSG_HDR_SIZE + payload_len);
                return ret;
            }
        }
    }
}
