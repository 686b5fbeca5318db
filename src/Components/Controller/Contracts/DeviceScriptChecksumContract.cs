namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The name and checksum of a device-claim script the controller wants run.
/// </summary>
public class DeviceScriptChecksumContract
{
}
