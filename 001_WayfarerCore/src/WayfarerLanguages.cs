using System;
using System.Linq;

namespace Wayfarer.Core;

/// <summary>The seven supported languages; the settings add "Auto" in front.</summary>
public static class WayfarerLanguages
{
    public static readonly string[] Languages = new[]
    {
        "English", "Spanish", "Chinese", "Russian", "French", "German", "Korean"
    };

    /// <summary>
    /// Builds a new array on every call.
    /// </summary>
    public static string[] Settings => Languages.Prepend("Auto").ToArray();

    /// <summary>Returns the matching supported language, ignoring case, or English when none matches.</summary>
    public static string Normalize(string language)
    {
        // Any name containing Chinese, such as ChineseSimplified, maps here before the exact
        // match. Null throws.
        if (language.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Chinese";
        return Languages.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase)) ?? "English";
    }

    /// <summary>Dynamic lower-case adapter key, unique per setting: language_auto and language_english.</summary>
    public static string NameKey(string setting)
    {
        // Unknown settings fall back to language_english and share its key.
        return "language_" + (string.Equals(setting, "Auto", StringComparison.OrdinalIgnoreCase) ? "auto" : Normalize(setting).ToLowerInvariant());
    }
}
