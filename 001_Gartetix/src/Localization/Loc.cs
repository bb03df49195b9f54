using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Windows;
using Gartetix.Utilities;

namespace Gartetix.Localization;

/// <summary>
/// Localization access. Per-culture lookup falls back through the .resx
/// culture chain to the invariant resources before the raw key is shown.
///
/// <see cref="Get"/>/<see cref="Format"/>/<see cref="Plural"/> look strings up by runtime key.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Base name must match the embedded Strings resources; lookups then walk the culture chain,
    /// e.g. pt-BR to pt to invariant.
    /// </summary>
    private static readonly ResourceManager Manager =
        new("Gartetix.Resources.Strings", typeof(Loc).Assembly);

    /// <summary>BCP-47 tags the app ships.</summary>
    public static readonly IReadOnlyList<string> Languages =
        new[] { "en", "es", "pt-BR", "fr", "de", "it", "zh-Hans", "id", "ar", "tr", "sv", "ko", "ja", "nl", "pl", "zh-Hant", "vi", "th", "he" };

    /// <summary>The user's chosen tag (<see cref="AppLanguage"/>).</summary>
    public static string LanguageTag => AppLanguage.Current;

    /// <summary>
    /// Resolved on every access, so a language change takes effect on the next lookup without a
    /// restart.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(LanguageTag);

    /// <summary>
    /// Only Arabic and Hebrew among the shipped tags lay out right-to-left.
    /// </summary>
    public static bool IsRightToLeft => LanguageTag is "ar" or "he";

    public static FlowDirection FlowDirection =>
        IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Localized string; returns the key itself (and logs) when missing.</summary>
    public static string Get(string name)
    {
        var value = Manager.GetString(name, Culture);
        if (value == null)
            Logger.Warning("[LOC] Missing string {Name}", name);

        return value ?? name;
    }

    /// <summary>Localized string with current-culture <c>{0}</c>-style args.</summary>
    public static string Format(string name, params object[] args)
    {
        // The template is picked by the chosen language, but numbers and dates are formatted with
        // the thread's CurrentCulture.
        return string.Format(CultureInfo.CurrentCulture, Get(name), args);
    }

    /// <summary>
    /// Plural form by CLDR category for the user's language (without args the count
    /// is the only argument). Falls back to the key itself, like <see cref="Get"/>.
    /// </summary>
    public static string Plural(string name, long count, params object[] args)
    {
        // Looks up "name#category", e.g. Polish count 5 gives "name#many", then falls back to
        // "name#other" before the bare key.
        var category = PluralRules.Category(LanguageTag, count);
        var value = Manager.GetString(name + "#" + category, Culture)
                   ?? Manager.GetString(name + "#other", Culture);
        if (value == null)
        {
            Logger.Warning("[LOC] Missing plural string {Name}", name);
            return name;
        }

        // With no args the count fills {0}; with args the count is not passed, so templates must
        // include it themselves if needed.
        return string.Format(CultureInfo.CurrentCulture, value, args.Length == 0 ? new object[] { count } : args);
    }
}
