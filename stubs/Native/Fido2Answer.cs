using System.Text.Json.Serialization;

namespace Shared.Fido2;

/// <summary>
/// A security key's answer to a challenge; the public key only in a registration.
/// </summary>
public class Fido2Answer
{
    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; }

    [JsonPropertyName("signature")]
    public string Signature { get; set; }
}
