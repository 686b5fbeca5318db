using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Keeps the profiles: adds, removes and selects them, and applies profile configurations from
/// controllers.
/// </summary>
public class SetupLogic
{
    public event Action? OnSetupUpdated;

    public Task ReloadProfilesForWebAsync()
    {
        throw new NotImplementedException();
    }

    public Task SetProfileAsync(string id)
    {
        throw new NotImplementedException();
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Returns true when the configuration is kept to be applied after the user accepts it.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyDirectly)
    {
        throw new NotImplementedException();
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        throw new NotImplementedException();
    }

    public bool ShouldTryReconnectOnTokenRenewal()
    {
        throw new NotImplementedException();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        throw new NotImplementedException();
    }

    public void RefreshSelectedProfile()
    {
        throw new NotImplementedException();
    }
}
