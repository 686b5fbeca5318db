/*
 * Three Toggle settings read from the controller's JSON. A setting absent from the payload keeps
 * Uninitialized, the enum's default value.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Client policy sent by the controller.
/// </summary>
public class ControllerDefinedClientSettings
{
    [JsonPropertyName("keepMeSignedIn")]
    public Toggle KeepMeSignedIn { get; set; }

    [JsonPropertyName("samlAutoSignIn")]
    public Toggle SamlAutoSignIn { get; set; }

    [JsonPropertyName("autoStart")]
    public Toggle AutoStart { get; set; }

    /// <summary>
    /// Prints each setting by its enum name, for example "KeepMeSignedIn: Enabled, SamlAutoSignIn:
    /// Disabled, AutoStart: Uninitialized".
    /// </summary>
    public override string ToString() => $"KeepMeSignedIn: {KeepMeSignedIn}, SamlAutoSignIn: {SamlAutoSignIn}, AutoStart: {AutoStart}";
}
