// Stands in for the operating system's hooks: this service has no browser whose cookies it could
// clear, and it always runs while started.
using Shared.Client.App.Interfaces;

namespace Shared.Client.App;

public class PlatformTools : IPlatformTools
{
    public bool Pause { get; set; }

    public bool ShouldIBeRunning => true;

    public void ClearCookies()
    {
    }
}
