using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class AuthenticationErrorContract : RestErrorContract
{
    /// <summary>
    /// "Login" means the first authentication step has expired.
    /// </summary>
    [JsonPropertyName("failureType")]
    public string FailureType { get; set; }
}
