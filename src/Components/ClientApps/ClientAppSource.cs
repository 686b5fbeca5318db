using System.Collections.Generic;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The current apps of one site; an app update replaces them all.
/// </summary>
public class ClientAppSource
{
    public List<AppContract> ClientApps { get; set; }
}
