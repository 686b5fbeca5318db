namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A downloaded device-claim script.
/// </summary>
public class DeviceScriptFileContract
{
}
