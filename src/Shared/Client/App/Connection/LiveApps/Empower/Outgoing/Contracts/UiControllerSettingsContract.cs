using System;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The UI's view of the client settings that the controller hands down.
/// </summary>
public class UiControllerSettingsContract
{
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings)
    {
        throw new NotImplementedException();
    }
}
