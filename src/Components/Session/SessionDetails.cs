/*
 * The JSON shape of a session's state: banner flag, user, suspension flags and sites, each under a
 * fixed camel-case key. Sites starts as an empty list, so it is null only when null is assigned.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Session;

public class SessionDetails
{
    [JsonPropertyName("portalBannerShown")]
    public bool PortalBannerShown { get; set; }

    /// <summary>
    /// The signed-in user, from the claims token.
    /// </summary>
    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("suspended")]
    public bool Suspended { get; set; }

    [JsonPropertyName("suspendedByPolicy")]
    public bool SuspendedByPolicy { get; set; }

    [JsonPropertyName("sites")]
    public List<SiteDetails> Sites { get; set; } = [];
}
