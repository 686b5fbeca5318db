using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An on-demand device-claim instruction sent with the authentication answer: the claim's name,
/// the command that evaluates it ("os", "hostname", "fileExists" with a path, or "runScript")
/// and the command's arguments.
/// </summary>
public class OnDemandClaimContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("command")]
    public string Command { get; set; }

    [JsonPropertyName("args")]
    public List<string> Args { get; set; } = [];

    public override string ToString() => Command;
}
