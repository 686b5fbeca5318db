namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Idle,
    Downloading,
    Error
}
