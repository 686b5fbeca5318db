using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The "currentState" notification: everything the UI shows, taken from the status provider and
/// the session collection each time the status provider asks for it to be sent.
/// </summary>
public class CurrentStateContract
{
    [JsonPropertyName("connectionStatus"), JsonConverter(typeof(JsonStringEnumConverter<ConnectionStatus>))]
    public ConnectionStatus ConnectionStatus { get; set; }

    [JsonPropertyName("suspended")]
    public bool Suspended { get; set; }

    [JsonPropertyName("profiles")]
    public List<UiProfileContract> Profiles { get; set; }

    [JsonPropertyName("selectedProfile")]
    public string SelectedProfile { get; set; }

    [JsonPropertyName("pendingActions")]
    public List<UiActionContract> PendingActions { get; set; }

    /// <summary>
    /// The current session's details, with its sites.
    /// </summary>
    [JsonPropertyName("sessionDetails")]
    public SessionDetails SessionDetails { get; set; }

    /// <summary>
    /// The settings flags and the update data.
    /// </summary>
    [JsonPropertyName("settings")]
    public AppSettings Settings { get; set; }

    [JsonPropertyName("clientSettings")]
    public ControllerDefinedClientSettings ClientSettings { get; set; }

    [JsonPropertyName("helpUrl")]
    public string HelpUrl { get; set; }

    /// <summary>
    /// The apps of the signed-in user's sites.
    /// </summary>
    [JsonPropertyName("appShortcuts")]
    public List<AppShortcut> AppShortcuts { get; set; }

    public static CurrentStateContract FromStatusProvider(StatusProvider statusProvider, SessionCollection sessionCollection)
    {
        return new CurrentStateContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus,
            Suspended = statusProvider.Suspended,
            Profiles = sessionCollection.Profiles.Select(UiProfileContract.FromProfile).ToList(),
            SelectedProfile = sessionCollection.SelectedProfile?.ExtractedId,
            PendingActions = statusProvider.GetPendingConsumerActions().Select(UiActionContract.FromAction).ToList(),
            SessionDetails = statusProvider.SessionDetailsHandler.SessionDetails,
            Settings = statusProvider.AppSettings,
            ClientSettings = statusProvider.ClientSettings,
            HelpUrl = statusProvider.HelpUrl,
            AppShortcuts = statusProvider.AppShortcutStore.Shortcuts,
        };
    }
}
