namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The session's status as the UI shows it.
/// </summary>
public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Connected2fa,
    Idle,
    Disconnecting
}
