using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    /// Resolves host through the system resolver. Failures come as SocketException, or as an
    /// AggregateException holding one; an answer without addresses counts as HostNotFound.
    /// </summary>
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry entry)
    {
        Task<IPHostEntry> lookup = Dns.GetHostEntryAsync(host);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            throw new SocketException((int)SocketError.TimedOut);
        }

        entry = lookup.Result;
        if (entry.AddressList.Length == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }
    }
}
