using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The current apps of one site; an app update replaces them all.
/// </summary>
public class ClientAppSource
{
    public List<AppShortcut> ClientApps { get; set; } = [];
}
