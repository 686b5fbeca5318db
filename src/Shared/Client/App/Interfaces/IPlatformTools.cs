namespace Shared.Client.App.Interfaces;

/// <summary>
/// Hooks into the platform the client runs on.
/// </summary>
public interface IPlatformTools
{
    bool Pause { get; set; }

    bool ShouldIBeRunning { get; }

    void ClearCookies();
}
