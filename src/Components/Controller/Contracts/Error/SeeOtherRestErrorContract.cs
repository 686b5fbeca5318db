using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The body of a 303 answer to an external provider's authentication: its sign-in link.
/// </summary>
public class SeeOtherRestErrorContract : RestErrorContract
{
    [JsonPropertyName("location")]
    public string Location { get; set; }

    public static SeeOtherRestErrorContract FromBody(string body) => body.ToObject<SeeOtherRestErrorContract>();
}
