using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The apps of a site by app id. A null entry is allowed.
/// </summary>
public class AppsContract
{
    [JsonPropertyName("apps")]
    public Dictionary<string, AppContract> Apps { get; set; }
}
