namespace Shared.Client.App.Interfaces;

/// <summary>
/// Hooks into the platform the client runs on.
/// </summary>
public interface IPlatformTools
{
    bool Pause { get; set; }

    bool ShouldIBeRunning { get; }

    /// <summary>
    /// How long the user has not used the device.
    /// </summary>
    int UserSecondsIdle { get; }

    void ClearCookies();
}
