using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What is deployed to the driver. The deploy needs at least one site.
/// </summary>
public class SiteConfig
{
    [JsonPropertyName("sites")]
    public IList<Site> Sites { get; set; }
}
