// Stand-in for the native TLS/DTLS/QUIC tunnel shim library. It opens a plain TCP connection to
// the gateway (every protocol the same way) and reads and writes bytes; zlib pack and unpack are
// real. Certificates, SPA, connection brokers and the multi-user filter are not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    public enum ShimMumResult
    {
        SUCCESS,
        NO_DLL
    }

    private const byte ZlibCompression = 2;

    private sealed class Tunnel
    {
        public TcpClient Client;
        public NetworkStream Stream;
        public readonly object WriteLock = new();
    }

    private static readonly Dictionary<uint, Tunnel> _tunnels = new();
    private static uint _lastTunnel;

    /// <summary>
    /// Returns a tunnel handle of 1 or more, or 0 with a non-None error.
    /// </summary>
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSec,
        bool verifyServer, bool dtls, bool quic, string p12, string ca, string spaMode, string spaName,
        string spaKey, string localAddress, string clientVersion, string connectionBrokers,
        out VpnDriverError error)
    {
        error = new VpnDriverError { VpnErrorCode = VpnErrorCode.None };
        string target = string.IsNullOrEmpty(ip) ? host : ip;
        if (string.IsNullOrEmpty(target))
        {
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.ConnectionFailed, Message = "No gateway address" };
            return 0;
        }

        TcpClient client = new();
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(timeoutSec));
            client.ConnectAsync(target, port, timeout.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException or IOException)
        {
            client.Dispose();
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.ConnectionFailed, Message = e.Message };
            return 0;
        }

        lock (_tunnels)
        {
            uint tunnel = ++_lastTunnel;
            _tunnels[tunnel] = new Tunnel { Client = client, Stream = client.GetStream() };
            return tunnel;
        }
    }

    public static void shim_disconnect(uint tunnel)
    {
        Tunnel t;
        lock (_tunnels)
        {
            if (!_tunnels.Remove(tunnel, out t))
            {
                return;
            }
        }

        t.Client.Dispose();
    }

    /// <summary>
    /// A plain TCP tunnel has no NAT mode.
    /// </summary>
    public static string shim_get_nat_mode(uint tunnel)
    {
        return null;
    }

    /// <summary>
    /// Returns len when the bytes were written, -1 otherwise.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] buf, int len, int flags)
    {
        Tunnel t = Find(tunnel);
        if (t == null)
        {
            return -1;
        }

        try
        {
            lock (t.WriteLock)
            {
                t.Stream.Write(buf, 0, len);
            }

            return len;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// For the local proxy stand-in: reads up to count bytes, 0 at the end of the stream or when the
    /// tunnel is gone. Throws IOException or ObjectDisposedException when it is closed under it.
    /// </summary>
    internal static int shim_read(uint tunnel, byte[] buf, int offset, int count)
    {
        Tunnel t = Find(tunnel);
        return t == null ? 0 : t.Stream.Read(buf, offset, count);
    }

    public static void shim_log_device(string message)
    {
        Log.Info(message);
    }

    /// <summary>
    /// Returns the packed length, or -1 when the compression is unknown or the result does not fit
    /// in dstMax bytes.
    /// </summary>
    public static int shim_pack(byte compression, byte[] src, int srcLen, byte[] dst, int dstOffset, int dstMax)
    {
        if (compression != ZlibCompression)
        {
            return -1;
        }

        using MemoryStream packed = new();
        using (ZLibStream zlib = new(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(src, 0, srcLen);
        }

        if (packed.Length > dstMax)
        {
            return -1;
        }

        packed.Position = 0;
        packed.ReadExactly(dst, dstOffset, (int)packed.Length);
        return (int)packed.Length;
    }

    /// <summary>
    /// Returns the unpacked length, or -1 when the compression is unknown, the input is corrupt or
    /// the output would exceed dstMax bytes.
    /// </summary>
    public static int shim_unpack(byte compression, byte[] src, int srcOffset, int srcLen, byte[] dst, int dstMax)
    {
        if (compression != ZlibCompression)
        {
            return -1;
        }

        try
        {
            using ZLibStream zlib = new(new MemoryStream(src, srcOffset, srcLen), CompressionMode.Decompress);
            int read = zlib.ReadAtLeast(dst.AsSpan(0, dstMax), dstMax, throwOnEndOfStream: false);
            if (read == dstMax && zlib.ReadByte() != -1)
            {
                return -1;
            }

            return read;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    /// <summary>
    /// No multi-user filter is installed.
    /// </summary>
    public static ShimMumResult shim_mum_enable()
    {
        return ShimMumResult.NO_DLL;
    }

    public static ShimMumResult shim_mum_add_mapping(string ip)
    {
        return ShimMumResult.NO_DLL;
    }

    public static ShimMumResult shim_mum_remove_mapping()
    {
        return ShimMumResult.NO_DLL;
    }

    private static Tunnel Find(uint tunnel)
    {
        lock (_tunnels)
        {
            return _tunnels.GetValueOrDefault(tunnel);
        }
    }
}
