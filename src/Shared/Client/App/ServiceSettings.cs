using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims;
using Shared.Debug;

namespace Shared.Client.App;

/// <summary>
/// The service's start settings, read from settings.json (src/settings.json, copied beside the
/// program) or from the file named on the command line.
/// </summary>
public class ServiceSettings
{
    [JsonPropertyName("uiPort")]
    public int UiPort { get; set; }

    [JsonPropertyName("driverHost")]
    public string DriverHost { get; set; }

    [JsonPropertyName("driverPort")]
    public int DriverPort { get; set; }

    [JsonPropertyName("dataFolder")]
    public string DataFolder { get; set; }

    [JsonPropertyName("logLevel"), JsonConverter(typeof(JsonStringEnumConverter<LogLevel>))]
    public LogLevel LogLevel { get; set; }

    [JsonPropertyName("clientType"), JsonConverter(typeof(JsonStringEnumConverter<ClientType>))]
    public ClientType ClientType { get; set; }
}
