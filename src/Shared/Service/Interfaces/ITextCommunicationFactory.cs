namespace Shared.Service.Interfaces;

/// <summary>
/// Opens the text connection to the local tunnel driver service; VpnRpc runs its JSON-RPC over
/// it. No member is called yet: the driver link is issue 6's.
/// </summary>
public interface ITextCommunicationFactory
{
}
