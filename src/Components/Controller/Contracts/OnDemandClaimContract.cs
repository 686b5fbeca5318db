using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An on-demand device-claim instruction sent with the authentication answer.
/// </summary>
public class OnDemandClaimContract
{
    [JsonPropertyName("command")]
    public string Command { get; set; }

    public override string ToString() => Command;
}
