using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The authentication request body; each identity provider fills in its own part.
/// </summary>
public class LoginContract
{
    [JsonPropertyName("providerName")]
    public string ProviderName { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("password")]
    public string Password { get; set; }

    [JsonPropertyName("onBoardingCookie")]
    public string OnBoardingCookie { get; set; }

    [JsonPropertyName("otp")]
    public OnBoardingOtp Otp { get; set; }

    /// <summary>
    /// The external provider's token from the sign-in callback; without it the controller answers
    /// 303 with the provider's sign-in link.
    /// </summary>
    [JsonPropertyName("samlResponse")]
    public string SamlResponse { get; set; }

    /// <summary>
    /// Asks the external provider to sign in another user rather than reuse its session.
    /// </summary>
    [JsonPropertyName("switchUser")]
    public bool SwitchUser { get; set; }

    [JsonPropertyName("signedData")]
    public SignedData SignedData { get; set; }
}
