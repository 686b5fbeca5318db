/*
 * Shapes a profile for the UI as an id and a name, serialized under lowercase JSON keys.
 * FromProfile takes the id from the profile's ExtractedId.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A profile as the UI lists it.
/// </summary>
public class UiProfileContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    public static UiProfileContract FromProfile(Profile profile)
    {
        return new UiProfileContract { Id = profile.ExtractedId, Name = profile.Name };
    }
}
