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
    public void ParseEntitlementToken(List<SiteEntitlement> siteEntitlements)
    {
        throw new NotImplementedException();
    }

    public Task ProcessAsync()
    {
        throw new NotImplementedException();
    }

    public void Dispose()
    {
        throw new NotImplementedException();
    }
}
