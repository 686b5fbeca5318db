using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.App;

/// <summary>
/// The service's start settings, read from settings.json (src/settings.json, copied beside the
/// program) or from the file named on the command line. With a service user it runs as a service,
/// which signs in with the service user's credentials itself.
/// </summary>
public class ServiceSettings : IConfiguratorManager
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

    [JsonPropertyName("serviceUsername")]
    public string? ServiceUsername { get; set; }

    [JsonPropertyName("servicePassword")]
    public string? ServicePassword { get; set; }

    public Credentials? GetCredentials() => ServiceUsername == null ? null : new Credentials
    {
        Username = ServiceUsername,
        SecurePassword = new SecureBytes(Encoding.UTF8.GetBytes(ServicePassword ?? "")),
    };
}
