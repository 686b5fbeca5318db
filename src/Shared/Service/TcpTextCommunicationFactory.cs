using System.IO;
using System.Net.Sockets;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// The driver service's TCP port (ServiceSettings' driver host and port).
/// </summary>
public class TcpTextCommunicationFactory : ITextCommunicationFactory
{
    private readonly string _host;
    private readonly int _port;

    public TcpTextCommunicationFactory(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public Stream Open()
    {
        TcpClient client = new();
        try
        {
            client.Connect(_host, _port);
            return client.GetStream();
        }
        catch (SocketException exception)
        {
            client.Dispose();
            throw new IOException($"Cannot reach the driver at {_host}:{_port}: {exception.Message}", exception);
        }
    }
}
