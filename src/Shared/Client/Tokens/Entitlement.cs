using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Tokens;

public class Entitlement
{
    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; set; } = [];

    /// <summary>
    /// The apps this entitlement gives, by app id.
    /// </summary>
    [JsonPropertyName("apps")]
    public Dictionary<string, AppContract> Apps { get; set; } = [];
}
