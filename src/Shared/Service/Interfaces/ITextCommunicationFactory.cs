namespace Shared.Service.Interfaces;

/// <summary>
/// Opens the text connection to the local tunnel driver service; VpnRpc runs its JSON-RPC over
/// it.
/// </summary>
public interface ITextCommunicationFactory
{
    /// <summary>
    /// A new connection. Throws IOException when the driver cannot be reached.
    /// </summary>
    System.IO.Stream Open();
}
