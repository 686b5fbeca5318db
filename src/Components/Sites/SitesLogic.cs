using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Follows the driver's statuses of the entitled sites (the site status provider's config) and
/// stamps when each site went down (for the all-sites-unavailable failover); a site counts as
/// connected once it is up. A site that is up gets a gateway logic for the gateway it is up on,
/// which keeps the control channel to it until the site is no longer entitled or is up on another
/// gateway.
/// </summary>
public class SitesLogic
{
    /// <summary>
    /// How long every site must have been down before the session's sites count as unavailable.
    /// </summary>
    private const double AllSitesDownSeconds = 60;

    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly Dictionary<string, Time> _downSince = [];
    private readonly Dictionary<string, (string GatewayName, IGatewayLogic Logic)> _gatewayLogics = [];
    private readonly Dictionary<string, ClientAppSource> _clientAppSources = [];
    private Dictionary<string, SiteStatus> _statuses = [];

    public SitesLogic(ISiteStatusProvider siteStatusProvider, IGatewayLogicFactory gatewayLogicFactory)
    {
        _siteStatusProvider = siteStatusProvider;
        _gatewayLogicFactory = gatewayLogicFactory;
    }

    public event Func<Task<bool>> OnAllSitesUnavailableAsync;

    /// <summary>
    /// Working until the first synchronization.
    /// </summary>
    public LogicStatus Status { get; private set; } = LogicStatus.Working;

    /// <summary>
    /// With changed, the statuses are replaced by these; a site with none is disconnected. A site
    /// that is not up gets a down time stamp unless it has one; a site that is up loses it. Then
    /// the gateway logics follow the sites and each runs its pass. Once every site has been down
    /// for a minute, OnAllSitesUnavailableAsync is raised, and again after each further minute.
    /// </summary>
    public async Task SynchronizeSitesAsync(Types.Sites sites, bool changed, Time currentTime)
    {
        if (changed)
        {
            _statuses = new Dictionary<string, SiteStatus>(sites.Statuses);
            foreach (string siteId in SiteIds())
            {
                if (GetStatus(siteId) == SiteStatus.Up)
                {
                    _downSince.Remove(siteId);
                }
                else
                {
                    _downSince.TryAdd(siteId, currentTime);
                }
            }
        }

        UpdateGatewayLogics();
        foreach ((string _, IGatewayLogic logic) in _gatewayLogics.Values)
        {
            logic.Process(currentTime);
        }

        Status = LogicStatus.Idle;
        List<string> siteIds = SiteIds().ToList();
        if (siteIds.Count > 0 && siteIds.All(siteId =>
                _downSince.TryGetValue(siteId, out Time since) && currentTime.Seconds - since.Seconds >= AllSitesDownSeconds))
        {
            siteIds.ForEach(siteId => _downSince[siteId] = currentTime);
            await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The sites' apps.
    /// </summary>
    public IEnumerable<ClientAppSource> ClientAppSources => _clientAppSources.Values;

    /// <summary>
    /// The apps of a site, which its gateway's app updates replace.
    /// </summary>
    public ClientAppSource GetClientAppSource(string siteId)
    {
        if (!_clientAppSources.TryGetValue(siteId, out ClientAppSource clientAppSource))
        {
            clientAppSource = new ClientAppSource();
            _clientAppSources[siteId] = clientAppSource;
        }

        return clientAppSource;
    }

    /// <summary>
    /// Every site that is down counts as down from now on.
    /// </summary>
    public void ResetAllSitesDownTimeStamp()
    {
        Time now = Time.GetTimeInSecondsSinceStart();
        foreach (string siteId in _downSince.Keys.ToList())
        {
            _downSince[siteId] = now;
        }
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        List<string> siteIds = SiteIds().ToList();
        int up = siteIds.Count(siteId => GetStatus(siteId) == SiteStatus.Up);
        if (up == 0)
        {
            return SessionLogic.ConnectedSitesStatus.None;
        }

        return up == siteIds.Count ? SessionLogic.ConnectedSitesStatus.All : SessionLogic.ConnectedSitesStatus.Partially;
    }

    /// <summary>
    /// The entitled sites with their statuses; null before there is a site config.
    /// </summary>
    public List<Site> GetSites()
    {
        List<Site> sites = _siteStatusProvider.SiteConfig?.Sites.ToList();
        sites?.ForEach(site => site.Status = GetStatus(site.Name));
        return sites;
    }

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        throw new NotImplementedException();
    }

    public ValueTask DisposeAsync()
    {
        foreach ((string _, IGatewayLogic logic) in _gatewayLogics.Values)
        {
            logic.Dispose();
        }

        _gatewayLogics.Clear();
        return ValueTask.CompletedTask;
    }

    private void UpdateGatewayLogics()
    {
        HashSet<string> siteIds = SiteIds().ToHashSet();
        foreach (string siteId in _gatewayLogics.Keys.Where(siteId => !siteIds.Contains(siteId)).ToList())
        {
            _gatewayLogics[siteId].Logic.Dispose();
            _gatewayLogics.Remove(siteId);
        }

        foreach (string siteId in siteIds)
        {
            SiteStatus status = _statuses.GetValueOrDefault(siteId);
            if (status?.Status != SiteStatus.Up || status.GatewayId == null
                || (_gatewayLogics.TryGetValue(siteId, out var current) && current.GatewayName == status.GatewayId))
            {
                continue;
            }

            current.Logic?.Dispose();
            _gatewayLogics.Remove(siteId);
            IGatewayLogic logic = _gatewayLogicFactory.CreateGatewayLogic(siteId, status.GatewayId, $"{siteId}/{status.GatewayId}",
                GetClientAppSource(siteId));
            if (logic != null)
            {
                _gatewayLogics[siteId] = (status.GatewayId, logic);
            }
        }
    }

    private IEnumerable<string> SiteIds()
    {
        return _siteStatusProvider.SiteConfig?.Sites.Select(site => site.Name) ?? [];
    }

    private string GetStatus(string siteId)
    {
        return _statuses.GetValueOrDefault(siteId)?.Status ?? SiteStatus.Disconnected;
    }
}
