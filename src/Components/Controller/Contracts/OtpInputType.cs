using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// What kind of code the user types for an OTP.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OtpInputType>))]
public enum OtpInputType
{
    Numeric,
    Text,
}
