using System.Collections.Generic;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up texts by key. Only English texts exist, so the language follows the locale but every
/// lookup gives the English text.
/// </summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> _english = new()
    {
        ["Warning.SignOutAfterIdle"] = "You have been signed out because you were inactive for too long.",
    };

    /// <summary>
    /// The two-letter language of the last locale set, such as "en".
    /// </summary>
    public static string Language { get; private set; } = "en";

    /// <summary>
    /// The text for key; an unknown key gives the key itself.
    /// </summary>
    public static string Localize(string key)
    {
        return _english.TryGetValue(key, out string text) ? text : key;
    }

    /// <summary>
    /// Takes the language part of a locale such as "de-AT" or "en_US".
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            return;
        }
        Language = locale.Split('-', '_')[0].ToLowerInvariant();
    }
}
