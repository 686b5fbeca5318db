using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// One profile's session as the session collection and the status provider use it.
/// </summary>
public interface ISessionLogic : IAsyncDisposable
{
    Profile Profile { get; }

    DateTimeOffset UnavailableAt { get; set; }

    ConnectionStatus ConnectionStatus { get; }

    IActionCenter ActionCenter { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    bool IsSuspended { get; }

    Task SuspendAsync(bool byPolicy = false);

    void Resume();

    Task ProcessAsync(Time currentTime);

    bool IsLicenseExpiredErrorMessage();

    void ClearLoginErrorMessage();

    void ResetAllSitesDownTimeStamp();

    void Logout(bool removeCredentials, ErrorMessage errorMessage = null);

    void PortalBannerShown();

    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);

    Task AbortPendingUserActionsAsync(Type type);

    void LogExtraInfo(string systemTempDir);

    /// <summary>
    /// Null when the local network, not the controller, seems to be at fault.
    /// </summary>
    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);

    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);
}
