using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The answer of /identity-providers/{name} and /identity-providers/by-id/{id}.
/// </summary>
public class ProviderNameObject
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// "Credentials" for a user name and password, "Saml" for an external provider, "Certificate"
    /// for a certificate of the device.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    /// <summary>
    /// For a certificate provider: a fresh challenge that the certificate's key signs.
    /// </summary>
    [JsonPropertyName("challenge")]
    public string Challenge { get; set; }
}
