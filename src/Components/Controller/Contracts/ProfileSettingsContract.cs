using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profile configuration pushed by the administrator.
/// </summary>
public class ProfileSettingsContract
{
    [JsonPropertyName("controlledByAdmin")]
    public bool ControlledByAdmin { get; set; }

    [JsonPropertyName("force")]
    public bool Force { get; set; }

    public override string ToString() => $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}";
}
