using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signed in. The status stays Connecting at most for the connecting timeout while no site is
/// connected, then becomes Idle; with a site connected it is Connected. A controller of an API
/// version this client does not speak signs the session out with the API-incompatible message.
/// </summary>
public class LoggedInState : SessionLogicState
{
    private readonly TimeSpan _connectingStatusTimeout;
    private Time? _connectingSince;

    public LoggedInState(SessionLogic logic, TimeSpan connectingStatusTimeout) : base(logic)
    {
        _connectingStatusTimeout = connectingStatusTimeout;
        ConnectionStatus = ConnectionStatus.Connecting;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        try
        {
            await Logic.ProcessSubLogicAsync(currentTime);
        }
        catch (ApiVersionIncompatibleException exception)
        {
            Log.Error($"Incompatible API version with the controller. Details: {exception.Message}");
            Logic.Logout(false, new ErrorMessage(DisplayMessages.ApiIncompatibleError));
            return;
        }

        // Resume sets Connecting again from outside, which restarts the timeout.
        _connectingSince = ConnectionStatus == ConnectionStatus.Connecting ? _connectingSince ?? currentTime : null;
        ConnectionStatus status = Logic.GetConnectedSites() switch
        {
            SessionLogic.ConnectedSitesStatus.None when currentTime.Seconds - _connectingSince?.Seconds < _connectingStatusTimeout.TotalSeconds
                => ConnectionStatus.Connecting,
            SessionLogic.ConnectedSitesStatus.None => ConnectionStatus.Idle,
            _ => ConnectionStatus.Connected
        };
        if (status != ConnectionStatus)
        {
            ConnectionStatus = status;
            Logic.HandleConnectionStatusChanged();
        }
    }
}
