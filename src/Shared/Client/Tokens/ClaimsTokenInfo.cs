using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public class ClaimsTokenInfo
{
    [JsonPropertyName("distinguishedName")]
    public string DistinguishedName { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("tokenId")]
    public string TokenId { get; set; }

    public override string ToString() => $"User: {Username}, DN: {DistinguishedName}, Id: {TokenId}";
}
