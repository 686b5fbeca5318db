using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The body of GET /device-scripts/download.
/// </summary>
public class DeviceScriptFilesContract
{
    [JsonPropertyName("data")]
    public List<DeviceScriptFileContract> Data { get; set; } = [];
}
