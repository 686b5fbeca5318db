namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Idle,
    Downloading,
    Error,

    /// <summary>
    /// Downloaded and handed to the installer.
    /// </summary>
    Ready
}
