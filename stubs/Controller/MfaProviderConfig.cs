using System.Text.Json.Serialization;

namespace Stubs.Controller;

/// <summary>
/// A second-factor provider: the id a gateway's OTP remedy names, and the kind of seed its OTP
/// initialization gives.
/// </summary>
public class MfaProviderConfig
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// "Secret" (TOTP), "RadiusChallenge", "Push" or "Fido2", as OtpInitializationResponseContract.Type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    /// <summary>
    /// Seconds a RADIUS challenge stays valid and a push waits for its approval.
    /// </summary>
    [JsonPropertyName("timeout")]
    public int Timeout { get; set; } = 30;
}
