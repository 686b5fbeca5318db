using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A challenge signed with the user's certificate (RSA, SHA-256, PKCS#1), for sign-in and
/// enter-password by certificate.
/// </summary>
public class SignedData
{
    /// <summary>
    /// The certificate as PEM.
    /// </summary>
    [JsonPropertyName("certificate")]
    public string Certificate { get; set; }

    [JsonPropertyName("data")]
    public string Data { get; set; }

    /// <summary>
    /// Base64.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; set; }
}
