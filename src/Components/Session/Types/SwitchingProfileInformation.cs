using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Session.Types;

/// <summary>
/// The last profile switch, sent to the UI with the settings.
/// </summary>
public class SwitchingProfileInformation
{
    [JsonPropertyName("switchingStatus")]
    public ProfileSwitching SwitchingStatus { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }
}
