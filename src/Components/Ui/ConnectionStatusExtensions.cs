/*
 * Sorts connection states into connected, logged-in and disconnected groups.
 */
namespace Shared.Client.Logic.Components.Ui;

using Evsatix.Sdk.Platform;

public static class ConnectionStatusExtensions
{
    public static bool IsConnected(this ConnectionStatus connectionStatus)
    {
        // Idle counts as connected alongside both connected states.
        return connectionStatus switch
        {
            ConnectionStatus.Connected => true,
            ConnectionStatus.Connected2fa => true,
            ConnectionStatus.Idle => true,
            _ => false
        };
    }

    public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
    {
        // Logged in also covers a connection still being set up.
        return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
    }

    public static bool IsDisconnected(this ConnectionStatus connectionStatus)
    {
        // Any status not listed here is reported as neither connected nor disconnected.
        return connectionStatus switch
        {
            ConnectionStatus.Disconnected => true,
            ConnectionStatus.Disconnecting => true,
            _ => false
        };
    }
}
