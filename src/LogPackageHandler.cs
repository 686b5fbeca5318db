using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic;

/// <summary>
/// Builds the diagnostics package. Each OnSaveLogs handler may add files to the given folder and
/// returns the shortcut store to include.
/// </summary>
public class LogPackageHandler
{
    public event SaveLogsDelegate? OnSaveLogs;

    /// <summary>
    /// Returns the path of the package.
    /// </summary>
    public Task<string> SaveLogsAsync()
    {
        throw new NotImplementedException();
    }
}
