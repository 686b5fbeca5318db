using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The site state of one session. Callers also lock on it.
/// </summary>
public interface ISiteStatusProvider
{
    event System.Action<string> OnVpndDisconnected;
    event System.Action<SiteConfig> OnSiteConfigUpdated;

    bool Suspended { get; }
    SiteConfig SiteConfig { get; }
    Sites Sites { set; }

    bool ArePrerequisitesFulfilled();
    List<DisconnectedGateway> PopDisconnectedSites();
    void SetAllSitesDisconnected();
}
