using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The UI's view of the client settings that the controller hands down, kept in the settings so
/// that it outlasts the session.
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
    /// Null without settings.
    /// </summary>
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings) =>
        settings == null
            ? null
            : new UiControllerSettingsContract
            {
                KeepMeSignedIn = settings.KeepMeSignedIn,
                SamlAutoSignIn = settings.SamlAutoSignIn,
                AutoStart = settings.AutoStart,
            };
}
