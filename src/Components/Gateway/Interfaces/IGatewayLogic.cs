namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public interface IGatewayLogic
{
    /// <summary>
    /// Drops the control channel so that the next pass opens a new one.
    /// </summary>
    void ForceReconnect();
}
