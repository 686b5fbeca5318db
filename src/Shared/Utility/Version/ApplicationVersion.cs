using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    private ApplicationVersion(string version)
    {
        Version = version;
    }

    /// <summary>
    /// The client's version string, as sent to the gateways.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// The version of the program's assembly.
    /// </summary>
    public static ApplicationVersion Current()
    {
        Assembly assembly = typeof(ApplicationVersion).Assembly;
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        return new ApplicationVersion(version);
    }
}
