using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The authentication request body; each identity provider fills in its own part.
/// </summary>
public class LoginContract
{
    [JsonPropertyName("onBoardingCookie")]
    public string OnBoardingCookie { get; set; }

    [JsonPropertyName("otp")]
    public OnBoardingOtp Otp { get; set; }
}
