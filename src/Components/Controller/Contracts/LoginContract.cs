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
}
