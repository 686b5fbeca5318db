using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One app of a site, keyed by its id in the site's app map (an entitlement's apps, or an app
/// update).
/// </summary>
public class AppContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// What the shortcut opens.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; }
}
