using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The driver's status of each site, by site name.
/// </summary>
public class Sites
{
    public Dictionary<string, SiteStatus> Statuses { get; }

    public Sites()
    {
        Statuses = [];
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        Statuses = statuses;
    }
}
