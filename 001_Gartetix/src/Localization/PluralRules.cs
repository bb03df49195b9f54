using System;
using System.Collections.Generic;

namespace Gartetix.Localization;

/// <summary>
/// CLDR plural rules for the BCP-47 tags the app ships.
/// Only the most common per-language rule shape is implemented; other languages
/// use one/other.
/// </summary>
public static class PluralRules
{
    /// <summary>CLDR category: zero/one/two/few/many/other.</summary>
    public static string Category(string language, long n)
    {
        // Negative counts take the same form as their magnitude, e.g. -3 is treated as 3.
        n = Math.Abs(n);
        long mod10 = n % 10;
        // Arabic and Polish depend on the last two digits: Arabic 103 has mod100 3, so "few"; 111
        // has mod100 11, so "many".
        long mod100 = n % 100;

        // Tags must match the shipped list exactly; a tag like "pt-PT" or "fr-CA" falls to the
        // English rule.
        return language switch
        {
            // CJK + Indonesian + Thai + Vietnamese have no grammatical number.
            "ja" or "ko" or "id" or "th" or "vi" or "zh-Hans" or "zh-Hant" => "other",
            // French + Brazilian Portuguese: 0 and 1 are singular.
            "fr" or "pt-BR" => n <= 1 ? "one" : "other",
            // Arabic: six forms.
            "ar" => n == 0 ? "zero"
                 : n == 1 ? "one"
                 : n == 2 ? "two"
                 : mod100 >= 3 && mod100 <= 10 ? "few"
                 : mod100 >= 11 && mod100 <= 99 ? "many"
                 : "other",
            // Hebrew: one/two, everything else "other".
            "he" => n == 1 ? "one" : n == 2 ? "two" : "other",
            // Polish: one / few (2-4 but not 12-14) / many.
            "pl" => n == 1 ? "one"
                : mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14) ? "few"
                : "many",
            // Everything else: English rules (en es de it sv tr nl).
            _ => n == 1 ? "one" : "other",
        };
    }

    /// <summary>Categories a language may use, for completeness checks.</summary>
    public static IReadOnlyList<string> RequiredCategories(string language) => language switch
    {
        "ja" or "ko" or "id" or "th" or "vi" or "zh-Hans" or "zh-Hant" => new[] { "other" },
        "ar" => new[] { "zero", "one", "two", "few", "many", "other" },
        "he" => new[] { "one", "two", "other" },
        "pl" => new[] { "one", "few", "many", "other" },
        _ => new[] { "one", "other" },
    };
}
