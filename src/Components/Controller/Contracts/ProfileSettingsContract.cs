using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profile configuration pushed by the administrator: while ControlledByAdmin, Profiles are the
/// collective's profiles, as profile URLs.
/// </summary>
public class ProfileSettingsContract
{
    [JsonPropertyName("controlledByAdmin")]
    public bool ControlledByAdmin { get; set; }

    [JsonPropertyName("force")]
    public bool Force { get; set; }

    [JsonPropertyName("profiles")]
    public List<string> Profiles { get; set; } = [];

    public override string ToString() => $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Profiles: [{string.Join(", ", Profiles)}]";
}
