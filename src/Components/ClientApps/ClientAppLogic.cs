using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the app shortcuts of the signed-in user's sites and launches them.
/// </summary>
public class ClientAppLogic : IDisposable
{
    /// <summary>
    /// Turning the entitlements into app shortcuts is not written yet.
    /// </summary>
    public void ParseEntitlementToken(List<SiteEntitlement> siteEntitlements)
    {
    }

    public Task ProcessAsync() => Task.CompletedTask;

    public void Dispose()
    {
    }
}
