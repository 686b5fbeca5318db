using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The site state of one session: the wanted config built from the entitlement tokens, the
/// statuses from the driver and the gateways to disconnect.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    public event System.Action<string> OnVpndDisconnected;
    public event System.Action<SiteConfig> OnSiteConfigUpdated;

    public bool Suspended { get; set; }

    public SiteConfig SiteConfig => throw new NotImplementedException();

    public Sites Sites
    {
        set => throw new NotImplementedException();
    }

    public bool ArePrerequisitesFulfilled() => throw new NotImplementedException();

    public List<DisconnectedGateway> PopDisconnectedSites() => throw new NotImplementedException();

    public void SetAllSitesDisconnected() => throw new NotImplementedException();

    public void UpdateSiteConfig() => throw new NotImplementedException();

    public bool GetSitesOnChange(out Sites sites) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
