using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

public static class ClientAppParser
{
    /// <summary>
    /// Turns an app update into the site's whole app list; null entries are allowed.
    /// </summary>
    public static List<AppContract> ParseSiteApps(string siteName, AppsContract appsContract)
    {
        throw new NotImplementedException();
    }
}
