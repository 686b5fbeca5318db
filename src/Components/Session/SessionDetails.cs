using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session;

public class SessionDetails
{
    public bool PortalBannerShown { get; set; }

    /// <summary>
    /// The signed-in user, from the claims token.
    /// </summary>
    public string Username { get; set; }

    public bool Suspended { get; set; }

    public bool SuspendedByPolicy { get; set; }

    /// <summary>
    /// The entitled sites with their status, description and entitlement count.
    /// </summary>
    public List<Site> Sites { get; set; } = [];
}
