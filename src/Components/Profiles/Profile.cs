using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller to sign in to, with the identity provider to use and the fingerprint of its CA.
/// </summary>
public class Profile
{
    public string Name { get; set; }

    public string ExtractedId { get; set; }

    public ControllerUrl ControllerUrl { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    public string CaFingerprint { get; set; }

    /// <summary>
    /// Null when the profile belongs to no failover group.
    /// </summary>
    public ProfileGrouping? Grouping { get; set; }

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";
}
