using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the app shortcuts of the signed-in user's sites and launches them: the sites' apps (from
/// the entitlements, then the gateways' app updates) are shown in the action center's shortcut
/// store, and a shortcut the UI triggers is launched with its URL.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly SitesLogic _sitesLogic;
    private readonly ActionCenter _actionCenter;

    public ClientAppLogic(SitesLogic sitesLogic, ActionCenter actionCenter)
    {
        _sitesLogic = sitesLogic;
        _actionCenter = actionCenter;
        _actionCenter.OnAppTriggered += HandleAppTriggered;
    }

    /// <summary>
    /// Each site's apps become the apps of all its entitlements.
    /// </summary>
    public void ParseEntitlementToken(List<SiteEntitlement> siteEntitlements)
    {
        foreach (SiteEntitlement siteEntitlement in siteEntitlements)
        {
            var apps = new AppsContract { Apps = [] };
            foreach (var app in siteEntitlement.Entitlements.SelectMany(entitlement => entitlement.Apps ?? []))
            {
                apps.Apps[app.Key] = app.Value;
            }

            _sitesLogic.GetClientAppSource(siteEntitlement.SiteName).ClientApps = ClientAppParser.ParseSiteApps(siteEntitlement.SiteName, apps);
        }
    }

    /// <summary>
    /// Shows the sites' apps when they changed.
    /// </summary>
    public Task ProcessAsync()
    {
        List<AppShortcut> shortcuts = _sitesLogic.ClientAppSources.SelectMany(source => source.ClientApps).ToList();
        if (!shortcuts.SequenceEqual(_actionCenter.AppShortcutStore.Shortcuts))
        {
            Log.Info($"App shortcuts: {string.Join(", ", shortcuts.Select(shortcut => $"{shortcut.Site}/{shortcut.Id}"))}");
            _actionCenter.AppShortcutStore = new AppShortcutStore(shortcuts);
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _actionCenter.OnAppTriggered -= HandleAppTriggered;
    }

    private void HandleAppTriggered(string id)
    {
        AppShortcut shortcut = _actionCenter.AppShortcutStore.Shortcuts.Find(candidate => candidate.Id == id);
        if (shortcut == null)
        {
            Log.Warn($"No app shortcut '{id}' to launch.");
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _actionCenter.LaunchAsync(shortcut.Url, shortcut.Name).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Error($"Launching app '{id}' failed: {exception.Message}");
            }
        });
    }
}
