/*
 * Turns a country code, or failing that a country name, into a flag image location. The code is
 * trimmed and lowercased, and three-letter or alternate forms are mapped to two-letter ones. The
 * name is consulted only when the code ends up blank. The result must appear in a fixed
 * allow-list, and then a PNG beside the executable is preferred over the copy packed into the
 * application.
 */
namespace VellaVan.App.Models;

public static class CountryFlagAssets
{
    /// <summary>
    /// Allow-list of codes that have a flag image, matched without regard to case. Both "gb" and
    /// "uk" are listed, so a raw "uk" code passes through unchanged and points at uk.png.
    /// </summary>
    private static readonly HashSet<string> KnownCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "fr",
        "de",
        "nl",
        "be",
        "fi",
        "us",
        "no",
        "ua",
        "ru",
        "dk",
        "in",
        "by",
        "cn",
        "gr",
        "cz",
        "tr",
        "en",
        "gb",
        "uk",
        "ca",
        "hu",
        "lv",
        "lt",
        "pl",
        "at",
        "se",
        "kz",
        "ee",
        "il",
        "rs",
    };

    public static string GetFlagImagePath(string? countryCode, string? countryName = null)
    {
        var normalized = NormalizeCountryCode(countryCode, countryName);
        // Unknown codes yield an empty string rather than a path to a missing file; for example
        // "xx" survives normalization unchanged but fails this check.
        if (string.IsNullOrWhiteSpace(normalized) || !KnownCodes.Contains(normalized))
        {
            return string.Empty;
        }

        // A loose file under Assets/Flags in the base directory takes priority over the embedded
        // image.
        var diskPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Flags", $"{normalized}.png");
        if (System.IO.File.Exists(diskPath))
        {
            return diskPath;
        }

        // WPF pack URI for the resource compiled into the application assembly; whether it exists
        // is not checked.
        return $"pack://application:,,,/Assets/Flags/{normalized}.png";
    }

    private static string NormalizeCountryCode(string? countryCode, string? countryName)
    {
        // Trace: " DEU " becomes "deu", which the switch maps to "de". Underscores become hyphens,
        // so "en_GB" becomes "en-gb", which matches no case below and is returned as is.
        var normalized = (countryCode ?? string.Empty).Trim().ToLowerInvariant().Replace('_', '-');
        normalized = normalized switch
        {
            "bel" => "be",
            "deu" or "ger" => "de",
            "fra" => "fr",
            "fin" => "fi",
            "net" or "nld" => "nl",
            "usa" => "us",
            "nor" => "no",
            "ukr" => "ua",
            "rus" => "ru",
            "dnk" => "dk",
            "ind" => "in",
            "blr" => "by",
            "chn" => "cn",
            "grc" or "ell" => "gr",
            "cze" => "cz",
            "tur" => "tr",
            "eng" => "en",
            "gbr" => "gb",
            "can" => "ca",
            "hun" => "hu",
            "lva" => "lv",
            "ltu" => "lt",
            "pol" => "pl",
            "aut" => "at",
            "swe" => "se",
            "kaz" => "kz",
            "est" => "ee",
            "isr" => "il",
            "srb" => "rs",
            _ => normalized,
        };

        // A non-blank code wins even when it is unrecognized, so code "zz" with name "France"
        // returns "zz" and no flag is found.
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        var lowerName = (countryName ?? string.Empty).Trim().ToLowerInvariant();
        return lowerName switch
        {
            "belgium" or "бельгия" => "be",
            "finland" or "финляндия" => "fi",
            "france" or "франция" => "fr",
            "germany" or "германия" => "de",
            "netherlands" or "the netherlands" or "нидерланды" or "голландия" => "nl",
            "united states" or "usa" or "сша" or "united states of america" or "соединенные штаты" or "соединённые штаты" => "us",
            "norway" or "норвегия" => "no",
            "ukraine" or "украина" => "ua",
            "russia" or "russian federation" or "россия" => "ru",
            "denmark" or "дания" => "dk",
            "india" or "индия" => "in",
            "belarus" or "беларусь" or "белоруссия" => "by",
            "china" or "китай" => "cn",
            "greece" or "греция" => "gr",
            "czechia" or "czech republic" or "чехия" => "cz",
            "turkey" or "turkiye" or "türkiye" or "турция" => "tr",
            "england" or "англия" => "en",
            "united kingdom" or "great britain" or "uk" or "gb" or "великобритания" => "gb",
            "canada" or "канада" => "ca",
            "hungary" or "венгрия" => "hu",
            "latvia" or "латвия" => "lv",
            "lithuania" or "литва" => "lt",
            "poland" or "польша" => "pl",
            "austria" or "австрия" => "at",
            "sweden" or "швеция" => "se",
            "kazakhstan" or "казахстан" => "kz",
            "estonia" or "эстония" => "ee",
            "israel" or "израиль" => "il",
            "serbia" or "сербия" => "rs",
            _ => string.Empty,
        };
    }
}
