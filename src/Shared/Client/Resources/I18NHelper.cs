using System.Collections.Generic;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up texts by key.
/// </summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> _english = new()
    {
        ["Warning.SignOutAfterIdle"] = "You have been signed out because you were inactive for too long.",
    };

    /// <summary>
    /// The text for key; an unknown key gives the key itself.
    /// </summary>
    public static string Localize(string key)
    {
        return _english.TryGetValue(key, out string text) ? text : key;
    }

    /// <summary>
    /// Only English texts exist, so the locale changes no text.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
    }
}
