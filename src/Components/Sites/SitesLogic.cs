using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Connects to and disconnects from the gateways of the entitled sites as their statuses change.
/// </summary>
public class SitesLogic
{
    public event Func<Task<bool>> OnAllSitesUnavailableAsync;

    public LogicStatus Status => throw new NotImplementedException();

    public Task SynchronizeSitesAsync(Types.Sites sites, bool changed, Time currentTime)
    {
        throw new NotImplementedException();
    }

    public void ResetAllSitesDownTimeStamp()
    {
        throw new NotImplementedException();
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        throw new NotImplementedException();
    }

    public List<Site> GetSites()
    {
        throw new NotImplementedException();
    }

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        throw new NotImplementedException();
    }

    public ValueTask DisposeAsync()
    {
        throw new NotImplementedException();
    }
}
