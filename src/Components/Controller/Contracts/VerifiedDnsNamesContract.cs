using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The payload of a verified-DNS-names JWT. Hashes are in Crypto.ComputeSha256Hash's format.
/// </summary>
public class VerifiedDnsNamesContract
{
    /// <summary>
    /// UTC.
    /// </summary>
    [JsonPropertyName("expiration")]
    public DateTime Expiration { get; set; }

    [JsonPropertyName("names")]
    public List<string> Names { get; set; } = [];

    [JsonPropertyName("hashes")]
    public List<string> Hashes { get; set; } = [];
}
