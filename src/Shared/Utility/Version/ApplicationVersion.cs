using System.Reflection;
using System.Text.RegularExpressions;

namespace Shared.Utility.Version;

public class ApplicationVersion : IComparable<ApplicationVersion>
{
    private static readonly Regex _number = new(@"\d+(\.\d+){1,3}");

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

    /// <summary>
    /// The first version number (two to four parts) in the text, such as a package's file name;
    /// null when there is none.
    /// </summary>
    public static ApplicationVersion? Find(string text)
    {
        Match match = _number.Match(text ?? "");
        return match.Success ? new ApplicationVersion(match.Value) : null;
    }

    /// <summary>
    /// By the parts of the version number, missing parts counting as 0 (1.2 equals 1.2.0).
    /// </summary>
    public int CompareTo(ApplicationVersion? other)
    {
        int[] parts = Parts(), otherParts = other?.Parts() ?? [];
        for (int i = 0; i < 4; i++)
        {
            int compared = parts.ElementAtOrDefault(i).CompareTo(otherParts.ElementAtOrDefault(i));
            if (compared != 0)
            {
                return compared;
            }
        }

        return 0;
    }

    private int[] Parts() => _number.Match(Version).Value.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

    public override string ToString() => Version;
}
