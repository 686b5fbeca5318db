// Stands in for the operating system's hooks: this service has no browser whose cookies it could
// clear, it always runs while started, and with no desktop to ask, the user counts as idle since
// the last request from a UI (UserInput).
using Shared.Client.App.Interfaces;

namespace Shared.Client.App;

public class PlatformTools : IPlatformTools
{
    private long _lastInput = Environment.TickCount64;

    public bool Pause { get; set; }

    public bool ShouldIBeRunning => true;

    public virtual int UserSecondsIdle => (int)((Environment.TickCount64 - Interlocked.Read(ref _lastInput)) / 1000);

    public void ClearCookies()
    {
    }

    public void UserInput()
    {
        Interlocked.Exchange(ref _lastInput, Environment.TickCount64);
    }
}
