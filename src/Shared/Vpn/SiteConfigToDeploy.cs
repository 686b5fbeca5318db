using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn;

public static class SiteConfigToDeploy
{
    /// <summary>
    /// The client's site statuses, by site id, that a deployed site's status stands for.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost,
        string gatewayIp, VpnSiteStatus status, VpnErrorCode code, string natMode)
    {
        throw new NotImplementedException();
    }
}
