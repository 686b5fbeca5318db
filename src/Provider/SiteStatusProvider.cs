using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The site state of one session: the wanted config built from the entitlement tokens, the
/// session's DNS and proxy settings and the certificates; the statuses from the driver; and the
/// gateways to disconnect. The config is built again when the entitlement tokens, a site's
/// gateways or a certificate change.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly List<DisconnectedGateway> _disconnectedGateways = [];
    private SiteConfig _siteConfig;
    private Sites _sites = new();
    private bool _sitesChanged;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _tokenProvider.OnGatewaysUpdated += UpdateSiteConfig;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
    }

    /// <summary>
    /// Raised with the id of each site the driver reports down that was not down before.
    /// </summary>
    public event System.Action<string> OnVpndDisconnected;
    public event System.Action<SiteConfig> OnSiteConfigUpdated;

    public bool Suspended { get; set; }

    /// <summary>
    /// Null until there are entitlement tokens.
    /// </summary>
    public SiteConfig SiteConfig => _siteConfig;

    /// <summary>
    /// The driver's latest statuses.
    /// </summary>
    public Sites Sites
    {
        set
        {
            List<string> disconnected;
            lock (this)
            {
                disconnected = value.Statuses
                    .Where(site => site.Value.Status == SiteStatus.Disconnected && WasNotDisconnected(site.Key))
                    .Select(site => site.Key)
                    .ToList();
                _sites = value;
                _sitesChanged = true;
            }

            disconnected.ForEach(siteId => OnVpndDisconnected?.Invoke(siteId));
        }
    }

    /// <summary>
    /// Signed in with a claims token that has not expired, a VPN certificate, and not suspended.
    /// </summary>
    public bool ArePrerequisitesFulfilled()
    {
        return !Suspended
               && _tokenProvider.ClaimsToken != null
               && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
               && !string.IsNullOrEmpty(_certificateProvider.VpnCertificate);
    }

    /// <summary>
    /// A gateway whose tunnel the driver is to drop and open again on its next pass.
    /// </summary>
    public void QueueDisconnectedGateway(DisconnectedGateway disconnectedGateway)
    {
        lock (_disconnectedGateways)
        {
            _disconnectedGateways.Add(disconnectedGateway);
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_disconnectedGateways)
        {
            List<DisconnectedGateway> disconnectedGateways = [.._disconnectedGateways];
            _disconnectedGateways.Clear();
            return disconnectedGateways;
        }
    }

    /// <summary>
    /// Every site of the config, and every site with a status, becomes disconnected.
    /// </summary>
    public void SetAllSitesDisconnected()
    {
        IEnumerable<string> siteIds = (_siteConfig?.Sites.Select(site => site.Name) ?? [])
            .Union(_sites.Statuses.Keys);
        Sites = new Sites(siteIds.ToDictionary(siteId => siteId,
            _ => new SiteStatus { Status = SiteStatus.Disconnected }));
    }

    /// <summary>
    /// Builds the config from the current tokens and certificates and tells the listeners.
    /// </summary>
    public void UpdateSiteConfig()
    {
        AuthorizationData authorizationData = _tokenProvider.AuthorizationData;
        AuthenticationData authenticationData = _tokenProvider.AuthenticationData;
        if (authorizationData == null)
        {
            return;
        }

        SiteConfig siteConfig = new()
        {
            Sites = authorizationData.Tokens
                .Select(token => SiteParser.CreateSite(token, GetSpaConfigWithMode(token)))
                .ToList(),
            DnsServers = authenticationData?.DnsServers ?? [],
            SearchDomains = authenticationData?.DnsSearchDomains ?? [],
            ProxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = authorizationData.ProxyAutoConfigPersist,
            VpnCertificate = _certificateProvider.VpnCertificate,
            CaCertificate = _certificateProvider.CaCertificate
        };
        _siteConfig = siteConfig;
        OnSiteConfigUpdated?.Invoke(siteConfig);
    }

    /// <summary>
    /// True once after the statuses changed, with the latest of them.
    /// </summary>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (this)
        {
            sites = _sites;
            bool changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _tokenProvider.OnGatewaysUpdated -= UpdateSiteConfig;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
    }

    private bool WasNotDisconnected(string siteId)
    {
        return _sites.Statuses.TryGetValue(siteId, out SiteStatus status) && status.Status != SiteStatus.Disconnected;
    }

    /// <summary>
    /// Null for a site without a SPA key.
    /// </summary>
    private SpaConfigWithMode GetSpaConfigWithMode(EntitlementToken token)
    {
        SpaConfig spaConfig = _certificateProvider.GetSpa(token);
        return spaConfig.Key == null
            ? null
            : new SpaConfigWithMode { Name = spaConfig.Name, Key = spaConfig.Key, Mode = "" };
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }
}
