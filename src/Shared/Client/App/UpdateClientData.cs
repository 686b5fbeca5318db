/*
 * Carries the client-update state as plain settable properties, each mapped to a camelCase JSON
 * key by its attribute. UpdateLink and ErrorMessage are nullable, and the flags default to false.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App;

/// <summary>
/// The state of a client update offered by the controller.
/// </summary>
public class UpdateClientData
{
    [JsonPropertyName("updateLink")]
    public string? UpdateLink { get; set; }

    [JsonPropertyName("isUpgradableGnomeSoftware")]
    public bool IsUpgradableGnomeSoftware { get; set; }

    [JsonPropertyName("isDownloading")]
    public bool IsDownloading { get; set; }

    [JsonPropertyName("hasError")]
    public bool HasError { get; set; }

    [JsonPropertyName("isClientUpdating")]
    public bool IsClientUpdating { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}
