using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public interface IGatewayLogic : IDisposable
{
    /// <summary>
    /// Drops the control channel so that the next pass opens a new one.
    /// </summary>
    void ForceReconnect();

    /// <summary>
    /// One pass: opens the channel when its timer is due and authorizes with the current tokens.
    /// </summary>
    void Process(Time currentTime);
}
