// Stand-in for a gateway: it accepts the tunnels that the driver's shim opens (plain TCP on
// 127.0.0.1), says READY on each, answers PING with PONG, and reads and writes the control packets
// as VpnProxySite frames them (type 250, subtype, 16-bit big-endian length): JSON-RPC plain or
// zlib, fragmented when large, ROUTES, EXCLUDED ROUTES and APPHEALTH. Each line on its standard
// input is a message it sends to its connected clients (see Send). It carries no traffic. Given
// the controller's port, it answers the client's authorization (GatewayAuthorizer).
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Stubs;

public sealed class GatewayStub : IDisposable
{
    public const byte TypeCtrl = 250;
    public const byte SubTypeReady = 0;
    public const byte SubTypePing = 2;
    public const byte SubTypePong = 3;
    public const byte SubTypeRoutes = 5;
    public const byte SubTypeJsonRpc = 7;
    public const byte SubTypeFragment = 8;
    public const byte SubTypeAppHealth = 9;
    public const byte SubTypeExcludedRoutes = 10;
    public const byte Uncompressed = 0;
    public const byte Zlib = 2;

    private const int FragmentHeaderSize = 6;
    private const int MaxFragmentData = 65535 - FragmentHeaderSize;

    private readonly TcpListener _listener;
    private readonly List<Tunnel> _tunnels = [];
    private readonly string _name;
    private readonly bool _readyOnOpen;

    /// <summary>
    /// Without readyOnOpen a tunnel stays connected until a "ready" line.
    /// </summary>
    public GatewayStub(int port, bool readyOnOpen = true)
    {
        _readyOnOpen = readyOnOpen;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _name = $"gateway {Port}";
        _ = AcceptAsync();
    }

    public int Port { get; }

    /// <summary>
    /// Each JSON-RPC message a client sent, whole after reassembly, with the tunnel it came on.
    /// </summary>
    public event Action<Tunnel, string> OnMessage;

    /// <summary>
    /// The subtype of each control packet a client sent.
    /// </summary>
    public event Action<Tunnel, byte> OnControlPacket;

    public int TunnelCount
    {
        get
        {
            lock (_tunnels)
            {
                return _tunnels.Count;
            }
        }
    }

    public static int Run(string[] args)
    {
        using GatewayStub gateway = new(int.Parse(args[1]));
        if (args.Length > 2)
        {
            _ = new GatewayAuthorizer(gateway, GatewayAuthorizer.FromController(int.Parse(args[2])));
        }

        Console.WriteLine($"Gateway listening on 127.0.0.1:{gateway.Port}");
        while (Console.ReadLine() is { } line)
        {
            try
            {
                Console.WriteLine($"{gateway._name}: sent to {gateway.Send(line)} tunnel(s)");
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException)
            {
                Console.WriteLine($"{gateway._name}: {exception.Message}");
            }
        }

        return 0;
    }

    /// <summary>
    /// Sends one line's message to every tunnel and answers how many it reached:
    /// <code>
    /// {json}                         a JSON-RPC message, zlib above 100 bytes, fragmented above 64 KB
    /// plain {json} | zlib {json}     a JSON-RPC message, uncompressed or packed
    /// big KB                         a JSON-RPC notification "big" with KB kilobytes of random text
    /// routes [zlib] CIDR ...         the site's dynamic routes (none: all removed)
    /// excluded-routes [zlib] CIDR ... the site's dynamic excluded routes
    /// apphealth TOTAL UNHEALTHY      the health of the apps behind this gateway
    /// ping | ready                   a PING or READY packet
    /// close                          closes every tunnel
    /// </code>
    /// </summary>
    public int Send(string line)
    {
        line = line.Trim();
        string word = line.Split(' ', 2)[0];
        string rest = line.Length > word.Length ? line[(word.Length + 1)..].Trim() : "";
        if (word == "close")
        {
            return ForEachTunnel(tunnel => tunnel.Close());
        }

        List<byte[]> frames = word switch
        {
            _ when line.StartsWith('{') || line.StartsWith('[') => JsonRpcFrames(line, null),
            "plain" => JsonRpcFrames(rest, Uncompressed),
            "zlib" => JsonRpcFrames(rest, Zlib),
            "big" => JsonRpcFrames(BigMessage(int.Parse(rest)), null),
            "routes" => [RoutesFrame(SubTypeRoutes, rest)],
            "excluded-routes" => [RoutesFrame(SubTypeExcludedRoutes, rest)],
            "apphealth" => [AppHealthFrame(rest)],
            "ping" => [Frame(SubTypePing, [])],
            "ready" => [Frame(SubTypeReady, [])],
            _ => throw new FormatException($"Unknown line '{word}'")
        };
        return ForEachTunnel(tunnel => frames.ForEach(tunnel.Write));
    }

    public void Dispose()
    {
        _listener.Stop();
        ForEachTunnel(tunnel => tunnel.Close());
    }

    /// <summary>
    /// A notification whose text barely packs, so that it is fragmented both ways.
    /// </summary>
    public static string BigMessage(int kilobytes)
    {
        string data = Convert.ToBase64String(RandomNumberGenerator.GetBytes(kilobytes * 768));
        return "{\"jsonrpc\":\"2.0\",\"method\":\"big\",\"params\":{\"data\":\"" + data + "\"}}";
    }

    /// <summary>
    /// As VpnProxySite.SendTo: packed when that helps above 100 bytes, split into FRAGMENT packets
    /// when the payload passes 65535 bytes. compression forces one form, unfragmented.
    /// </summary>
    public static List<byte[]> JsonRpcFrames(string message, byte? compression)
    {
        byte[] text = Encoding.UTF8.GetBytes(message);
        byte[] packed = Pack(text);
        bool zlib = compression == Zlib || (compression == null && text.Length > 100 && packed.Length < text.Length);
        byte[] payload = zlib ? packed : text;
        if (compression != null || payload.Length + 1 <= 65535)
        {
            return [Frame(SubTypeJsonRpc, [zlib ? Zlib : Uncompressed, .. payload])];
        }

        List<byte[]> frames = [];
        for (int pos = 0; pos < payload.Length; pos += MaxFragmentData)
        {
            int length = Math.Min(MaxFragmentData, payload.Length - pos);
            uint remaining = (uint)(payload.Length - pos - length);
            byte[] header = [SubTypeJsonRpc, zlib ? Zlib : Uncompressed, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining];
            frames.Add(Frame(SubTypeFragment, [.. header, .. payload.AsSpan(pos, length)]));
        }

        return frames;
    }

    /// <summary>
    /// "[zlib] 10.1.0.0/16 fd00::/64 ...": a family byte (4 or 6), the prefix length and the
    /// address for each route.
    /// </summary>
    public static byte[] RoutesFrame(byte subType, string routes)
    {
        List<string> words = routes.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        bool zlib = words.FirstOrDefault() == "zlib";
        List<byte> entries = [];
        foreach (string route in words.Skip(zlib ? 1 : 0))
        {
            string[] parts = route.Split('/');
            IPAddress address = IPAddress.Parse(parts[0]);
            entries.Add(address.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)6 : (byte)4);
            entries.Add(byte.Parse(parts[1]));
            entries.AddRange(address.GetAddressBytes());
        }

        if (entries.Count == 0 && !zlib)
        {
            return Frame(subType, []);
        }

        return Frame(subType, [zlib ? Zlib : Uncompressed, .. zlib ? Pack([.. entries]) : [.. entries]]);
    }

    /// <summary>
    /// "TOTAL UNHEALTHY": one unread byte, then both counts as big-endian 32-bit numbers.
    /// </summary>
    public static byte[] AppHealthFrame(string counts)
    {
        uint[] values = counts.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray();
        if (values.Length != 2)
        {
            throw new FormatException("apphealth TOTAL UNHEALTHY");
        }

        byte[] payload = new byte[9];
        for (int i = 0; i < 2; i++)
        {
            payload[1 + 4 * i] = (byte)(values[i] >> 24);
            payload[2 + 4 * i] = (byte)(values[i] >> 16);
            payload[3 + 4 * i] = (byte)(values[i] >> 8);
            payload[4 + 4 * i] = (byte)values[i];
        }

        return Frame(SubTypeAppHealth, payload);
    }

    public static byte[] Frame(byte subType, byte[] payload)
    {
        if (payload.Length > 65535)
        {
            throw new ArgumentException($"A packet holds 65535 bytes, not {payload.Length}");
        }

        return [TypeCtrl, subType, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];
    }

    public static byte[] Pack(byte[] data)
    {
        using MemoryStream packed = new();
        using (ZLibStream zlib = new(packed, CompressionLevel.Optimal))
        {
            zlib.Write(data);
        }

        return packed.ToArray();
    }

    public static byte[] Unpack(byte[] data)
    {
        using ZLibStream zlib = new(new MemoryStream(data), CompressionMode.Decompress);
        using MemoryStream unpacked = new();
        zlib.CopyTo(unpacked);
        return unpacked.ToArray();
    }

    private int ForEachTunnel(Action<Tunnel> action)
    {
        List<Tunnel> tunnels;
        lock (_tunnels)
        {
            tunnels = [.. _tunnels];
        }

        tunnels.ForEach(action);
        return tunnels.Count;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                return;
            }

            Tunnel tunnel = new(this, client);
            lock (_tunnels)
            {
                _tunnels.Add(tunnel);
            }

            Console.WriteLine($"{_name}: tunnel opened from {client.Client.RemoteEndPoint}");
            if (_readyOnOpen)
            {
                tunnel.Write(Frame(SubTypeReady, []));
            }

            new Thread(tunnel.Read) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// One client's tunnel: writes are whole packets, reads reassemble fragments.
    /// </summary>
    public sealed class Tunnel
    {
        private readonly GatewayStub _gateway;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly object _writeLock = new();
        private MemoryStream _fragments;

        public Tunnel(GatewayStub gateway, TcpClient client)
        {
            _gateway = gateway;
            _client = client;
            _stream = client.GetStream();
        }

        public void Write(byte[] frame)
        {
            try
            {
                lock (_writeLock)
                {
                    _stream.Write(frame);
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                Close();
            }
        }

        public void Close()
        {
            lock (_gateway._tunnels)
            {
                if (!_gateway._tunnels.Remove(this))
                {
                    return;
                }
            }

            _client.Dispose();
            Console.WriteLine($"{_gateway._name}: tunnel closed");
        }

        public void Read()
        {
            try
            {
                byte[] header = new byte[4];
                while (true)
                {
                    _stream.ReadExactly(header);
                    byte[] payload = new byte[(header[2] << 8) | header[3]];
                    _stream.ReadExactly(payload);
                    if (header[0] == TypeCtrl)
                    {
                        Handle(header[1], payload);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or EndOfStreamException)
            {
                Close();
            }
        }

        private void Handle(byte subType, byte[] payload)
        {
            _gateway.OnControlPacket?.Invoke(this, subType);
            switch (subType)
            {
                case SubTypePing:
                    Write(Frame(SubTypePong, payload));
                    break;
                case SubTypeJsonRpc when payload.Length > 1:
                    Receive(payload[0], payload[1..]);
                    break;
                case SubTypeFragment when payload.Length > FragmentHeaderSize:
                    _fragments ??= new MemoryStream();
                    _fragments.Write(payload, FragmentHeaderSize, payload.Length - FragmentHeaderSize);
                    if (payload[2] == 0 && payload[3] == 0 && payload[4] == 0 && payload[5] == 0)
                    {
                        byte[] message = _fragments.ToArray();
                        _fragments = null;
                        Receive(payload[1], message);
                    }

                    break;
            }
        }

        private void Receive(byte compression, byte[] data)
        {
            string message;
            try
            {
                message = Encoding.UTF8.GetString(compression == Zlib ? Unpack(data) : data);
            }
            catch (InvalidDataException)
            {
                Console.WriteLine($"{_gateway._name}: a JSON-RPC packet that does not unpack");
                return;
            }

            string shown = message.Length > 300 ? $"{message[..300]}... ({message.Length} characters)" : message;
            Console.WriteLine($"{_gateway._name}: JSON-RPC from the client: {shown}");
            _gateway.OnMessage?.Invoke(this, message);
        }
    }
}
