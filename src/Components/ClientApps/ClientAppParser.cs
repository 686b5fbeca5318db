using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

public static class ClientAppParser
{
    /// <summary>
    /// Turns a site's app map into the site's whole app list; null entries are left out.
    /// </summary>
    public static List<AppShortcut> ParseSiteApps(string siteName, AppsContract appsContract)
    {
        return (appsContract.Apps ?? [])
            .Where(app => app.Value != null)
            .Select(app => new AppShortcut { Id = app.Key, Name = app.Value.Name ?? app.Key, Url = app.Value.Url, Site = siteName })
            .ToList();
    }
}
