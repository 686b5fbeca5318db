// Stands in for the operating system's package installer: installing a client is the system's
// work, so this only logs the command it would run for a downloaded update package.
using Shared.Debug;

namespace Shared.Client.App;

public class PackageInstaller
{
    public void Install(string packagePath)
    {
        string command = Path.GetExtension(packagePath).ToLowerInvariant() switch
        {
            ".msi" => $"msiexec /i \"{packagePath}\" /qn",
            ".pkg" => $"installer -pkg \"{packagePath}\" -target /",
            ".deb" => $"apt-get install -y \"{packagePath}\"",
            ".rpm" => $"dnf install -y \"{packagePath}\"",
            _ => $"\"{packagePath}\"",
        };
        Log.Info($"Installer stand-in: would run {command}");
    }
}
