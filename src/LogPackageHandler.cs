using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

/// <summary>
/// Builds the diagnostics package. Each OnSaveLogs handler may add files to the given folder and
/// returns the shortcut store to include.
/// </summary>
public class LogPackageHandler
{
    private const string ShortcutsFileName = "shortcuts.json";

    public event SaveLogsDelegate? OnSaveLogs;

    /// <summary>
    /// Returns the path of the package: a zip in the system temp folder of the log files and of
    /// what the handlers added.
    /// </summary>
    public Task<string> SaveLogsAsync()
    {
        return Task.Run(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), $"client-logs-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(folder);
            try
            {
                if (Log.LogFolder != null)
                {
                    foreach (string logFile in Directory.GetFiles(Log.LogFolder, "*.log"))
                    {
                        // Read while the log may still be appending to it.
                        using var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using FileStream target = File.Create(Path.Combine(folder, Path.GetFileName(logFile)));
                        source.CopyTo(target);
                    }
                }

                foreach (SaveLogsDelegate handler in OnSaveLogs?.GetInvocationList() ?? [])
                {
                    AppShortcutStore shortcutStore = handler(folder);
                    File.WriteAllText(Path.Combine(folder, ShortcutsFileName), shortcutStore.ToJson(Serializer.IndentedJson));
                }

                string package = folder + ".zip";
                ZipFile.CreateFromDirectory(folder, package);
                Log.Info($"Log package saved to '{package}'.");
                return package;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        });
    }
}
