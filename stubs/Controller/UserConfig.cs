using System.Text.Json.Serialization;

namespace Stubs.Controller;

public class UserConfig
{
    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("password")]
    public string Password { get; set; }

    /// <summary>
    /// The name of the identity provider that holds this user.
    /// </summary>
    [JsonPropertyName("identityProvider")]
    public string IdentityProvider { get; set; }

    /// <summary>
    /// A site entitlement is the user's when it names one of these.
    /// </summary>
    [JsonPropertyName("policies")]
    public List<string> Policies { get; set; } = [];

    /// <summary>
    /// When set, authentication answers with a password-expiry warning for that many days ahead.
    /// </summary>
    [JsonPropertyName("passwordExpiresInDays")]
    public int? PasswordExpiresInDays { get; set; }

    /// <summary>
    /// When set, the name of the second-factor provider that signing in on a new device needs.
    /// </summary>
    [JsonPropertyName("mfaProvider")]
    public string MfaProvider { get; set; }

    /// <summary>
    /// For a user of a certificate provider: the PIN that protects the key of the certificate
    /// written for them; none when null.
    /// </summary>
    [JsonPropertyName("certificatePin")]
    public string CertificatePin { get; set; }
}
