using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The UI's view of the client settings that the controller hands down.
/// </summary>
public class UiControllerSettingsContract
{
    [JsonPropertyName("keepMeSignedIn")]
    public Toggle KeepMeSignedIn { get; set; }

    [JsonPropertyName("samlAutoSignIn")]
    public Toggle SamlAutoSignIn { get; set; }

    [JsonPropertyName("autoStart")]
    public Toggle AutoStart { get; set; }

    /// <summary>
    /// Without settings from the controller every toggle is Uninitialized.
    /// </summary>
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings) => new()
    {
        KeepMeSignedIn = settings?.KeepMeSignedIn ?? Toggle.Uninitialized,
        SamlAutoSignIn = settings?.SamlAutoSignIn ?? Toggle.Uninitialized,
        AutoStart = settings?.AutoStart ?? Toggle.Uninitialized,
    };
}
