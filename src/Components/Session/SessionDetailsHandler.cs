using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session state the UI shows: user, sites, entitlements, portal banner and web status.
/// </summary>
public class SessionDetailsHandler
{
    public event Action? OnSessionDetailsUpdated;

    public event SitesUnreachableUpdatedDelegate? OnSitesUnreachableUpdated;

    public event Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    public void OnNewClaimsToken(ClaimsToken claimsToken)
    {
        throw new NotImplementedException();
    }

    public void OnClaimsTokenExpired()
    {
        throw new NotImplementedException();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        throw new NotImplementedException();
    }

    public void Suspend(bool byPolicy)
    {
        throw new NotImplementedException();
    }

    public void Resume()
    {
        throw new NotImplementedException();
    }

    public void OnPortalBannerShown()
    {
        throw new NotImplementedException();
    }

    public void UpdateSites(List<Site> sites)
    {
        throw new NotImplementedException();
    }

    public void CleanUp()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The current session's entitlements, in the form sent to the UI and written to log
    /// packages.
    /// </summary>
    public object GetEntitlementsContracts()
    {
        throw new NotImplementedException();
    }
}
