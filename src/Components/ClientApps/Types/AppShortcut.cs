using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app of a site as the UI shows it; the UI starts it with appTriggered and its id.
/// </summary>
public class AppShortcut
{
    [JsonPropertyName("id")]
    public string Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("url")]
    public string Url { get; init; }

    [JsonPropertyName("site")]
    public string Site { get; init; }
}
