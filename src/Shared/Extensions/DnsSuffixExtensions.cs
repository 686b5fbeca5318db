using System.Collections.Generic;
using System.Linq;
using Shared.Debug;

namespace Shared.Extensions;

public static class DnsSuffixExtensions
{
    /// <summary>
    /// True when one of the suffixes equals the trusted suffix, ignoring case and a trailing dot.
    /// A null or empty trusted suffix never matches.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string trustedDnsSuffix, bool logWhatYouFind)
    {
        string trusted = Normalize(trustedDnsSuffix);
        if (string.IsNullOrEmpty(trusted) || dnsSuffixes == null)
        {
            return false;
        }

        string match = dnsSuffixes.FirstOrDefault(suffix => Normalize(suffix) == trusted);
        if (match != null && logWhatYouFind)
        {
            Log.Info($"Found the trusted DNS suffix '{trustedDnsSuffix}' as '{match}'.");
        }
        return match != null;
    }

    private static string Normalize(string suffix) => suffix?.Trim().TrimEnd('.').ToLowerInvariant();
}
