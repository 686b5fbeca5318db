using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session state the UI shows: user, sites, entitlements, portal banner and suspension.
/// OnSessionDetailsUpdated is raised only when something the UI shows changed.
/// </summary>
public class SessionDetailsHandler
{
    private AuthorizationData _authorizationData;

    public event Action? OnSessionDetailsUpdated;

    public event SitesUnreachableUpdatedDelegate? OnSitesUnreachableUpdated;

    public event Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    /// <summary>
    /// Without a claims token (a sign-in dropped or refused) the details are cleaned as at a logout.
    /// </summary>
    public void OnNewClaimsToken(ClaimsToken claimsToken)
    {
        if (claimsToken == null)
        {
            CleanUp();
            return;
        }

        SessionDetails.Username = claimsToken.Info?.Username;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnClaimsTokenExpired()
    {
        OnSessionDetailsUpdated?.Invoke();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        _authorizationData = authorizationData;
        OnSessionDetailsUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The sites are shown disconnected while suspended.
    /// </summary>
    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        SessionDetails.Sites.ForEach(site => site.Status = SiteStatus.Disconnected);
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnSessionDetailsUpdated?.Invoke();
    }

    /// <summary>
    /// Called on every pass; tells the listeners only when a site, its status, description or
    /// entitlement count changed.
    /// </summary>
    public void UpdateSites(List<Site> sites)
    {
        List<SiteDetails> siteDetails = (sites ?? []).Select(site => new SiteDetails
        {
            Name = site.Name,
            Description = site.Description,
            Status = site.Status,
            EntitlementCount = site.EntitlementCount
        }).ToList();
        if (Describe(siteDetails) == Describe(SessionDetails.Sites))
        {
            return;
        }

        SessionDetails.Sites = siteDetails;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void CleanUp()
    {
        _authorizationData = null;
        SessionDetails.Username = null;
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        SessionDetails.PortalBannerShown = false;
        SessionDetails.Sites = [];
        OnSessionDetailsUpdated?.Invoke();
    }

    private static string Describe(List<SiteDetails> sites)
    {
        return string.Join(";", sites.Select(site =>
            $"{site.Name}|{site.Status}|{site.Description}|{site.EntitlementCount}"));
    }

    /// <summary>
    /// The current session's entitlements, by site, in the form sent to the UI and written to log
    /// packages.
    /// </summary>
    public object GetEntitlementsContracts()
    {
        return _authorizationData?.SiteEntitlements ?? [];
    }
}
