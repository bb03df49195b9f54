/*
 * Chooses the app's interface language from the list of shipped localizations and caches the
 * choice the first time it is read. In a packaged app, a per-app language override is used when
 * one is set. Otherwise the current UI culture is used. Resolve matches that culture to a shipped
 * tag, first through its parent chain and then by two-letter language code, and defaults to "en".
 * ServerCodeFor turns the chosen tag into the underscore form used for the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gartetix.Localization;

namespace Gartetix.Utilities;

public static class AppLanguage
{
    private static string? _current;

    /// <summary>
    /// The first read resolves and caches the value, so a later change of culture or override has
    /// no effect for the rest of the process.
    /// </summary>
    public static string Current => _current ??= Resolve(DisplayCulture(), ShippedLanguages);

    private static CultureInfo DisplayCulture()
    {
        if (StorePackageHelper.IsPackaged)
        {
            try
            {
                var first = global::Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
                if (!string.IsNullOrWhiteSpace(first))
                {
                    return CultureInfo.GetCultureInfo(first!);
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the override is only logged, and control falls through
                // to the current UI culture.
                Logger.Debug("[LANGUAGE] Per-app language unavailable: {Message}", ex.Message);
            }
        }

        return CultureInfo.CurrentUICulture;
    }

    public static string ServerCode => ServerCodeFor(Current);

    public static readonly string[] ShippedLanguages = Loc.Languages.ToArray();

    public static string Resolve(CultureInfo culture, IReadOnlyCollection<string> shipped)
    {
        // Walks from the culture up through its parents until the invariant culture, which has an
        // empty name, is reached. For example, "pt-BR" tries "pt-BR" and then "pt". Each match is
        // case-insensitive.
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            var exact = shipped.FirstOrDefault(s => string.Equals(s, c.Name, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact;
        }

        var language = culture.TwoLetterISOLanguageName;
        // The invariant culture reports "iv", so it is excluded here. This pass lets "de-AT" match
        // a shipped "de-DE" when neither "de-AT" nor "de" is shipped.
        if (!string.IsNullOrEmpty(language) && language != "iv")
        {
            var byLanguage = shipped.FirstOrDefault(s => string.Equals(
                CultureInfo.GetCultureInfo(s).TwoLetterISOLanguageName, language,
                StringComparison.OrdinalIgnoreCase));
            if (byLanguage is not null) return byLanguage;
        }

        // Returned even when "en" is not in the shipped list.
        return "en";
    }

    /// <summary>
    /// Tags without a mapping pass through unchanged, so "de" stays "de".
    /// </summary>
    public static string ServerCodeFor(string tag) => tag switch
    {
        "pt-BR" => "pt_BR",
        "zh-Hans" => "zh_CN",
        "zh-Hant" => "zh_TW",
        _ => tag,
    };
}
