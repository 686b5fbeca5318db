/*
 * The settings object is read and written by System.Text.Json under the camel-case names given.
 * Setup and CryptoKey are marked JsonIgnore, so they never reach the JSON or come from it.
 */
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Session.Types;

namespace Shared.Client.App;

/// <summary>
/// The client's settings and state as the UI sees them.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Populate makes the deserializer fill the existing instance. Without it, this get-only
    /// property would be skipped on reading and keep its defaults.
    /// </summary>
    [JsonPropertyName("updateClientData"), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public UpdateClientData UpdateClientData { get; } = new();

    /// <summary>
    /// This property has a setter, so deserialization replaces the default instance instead of
    /// filling it.
    /// </summary>
    [JsonPropertyName("lastProfileSwitch")]
    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();

    [JsonIgnore]
    public SetupSettings Setup { get; } = new();

    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }

    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; set; }

    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; set; }

    [JsonPropertyName("noIntroMessage")]
    public bool NoIntroMessage { get; set; }

    [JsonPropertyName("browserHost")]
    public string? BrowserHost { get; set; }

    [JsonPropertyName("clientType")]
    public ClientType ClientType { get; set; }

    /// <summary>
    /// The key the UI's credentials are protected with.
    /// </summary>
    [JsonIgnore]
    public string CryptoKey { get; set; }
}
