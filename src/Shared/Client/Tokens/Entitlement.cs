using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public class Entitlement
{
    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; set; } = [];
}
