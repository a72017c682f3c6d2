using System.Globalization;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// The currencies plans can be listed in, how amounts in them are written, and which one a
/// visitor is shown.
/// </summary>
public static class Currencies
{
    /// <summary>Currencies we list plans in.</summary>
    public static readonly IReadOnlyList<CurrencyInfo> All =
    [
        new("LKR", "Rs",   "Sri Lankan rupee", 0),

        new("USD", "$",    "US dollar",        2),
        new("INR", "₹",    "Indian rupee",     0),
        new("EUR", "€",    "Euro",             2),
        new("GBP", "£",    "Pound sterling",   2),

        new("AED", "AED",  "UAE dirham",       2),
        new("SAR", "SAR",  "Saudi riyal",      2),
        new("AUD", "A$",   "Australian dollar",2),
        new("CAD", "C$",   "Canadian dollar",  2),
        new("SGD", "S$",   "Singapore dollar", 2),
        new("MYR", "RM",   "Malaysian ringgit",2),

        new("PKR", "Rs",   "Pakistani rupee",  0),
        new("BDT", "৳",    "Bangladeshi taka", 0),
        new("NPR", "Rs",   "Nepalese rupee",   0),
        new("MVR", "MVR",  "Maldivian rufiyaa",2),

        new("THB", "฿",    "Thai baht",        0),
        new("JPY", "¥",    "Japanese yen",     0),
        new("ZAR", "R",    "South African rand",2),
        new("NZD", "NZ$",  "New Zealand dollar",2),
        new("KES", "KSh",  "Kenyan shilling",  0),
    ];

    /// <summary>
    /// Static fields initialise in textual order, so All must stay declared above this line or
    /// ToDictionary would run over a null list. ToDictionary throws on a repeated code, so each
    /// entry in All needs a distinct code.
    /// </summary>
    private static readonly Dictionary<string, CurrencyInfo> ByCode =
        All.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Country → currency, for spotting that a visitor is likely local to a currency we list.
    /// </summary>
    private static readonly Dictionary<string, string> ByCountry = BuildCountryMap();

    /// <summary>
    /// Keys are ISO-style two-letter country codes, matched case-insensitively, so "lk" and "LK"
    /// both give "LKR".
    /// </summary>
    private static Dictionary<string, string> BuildCountryMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["LK"] = "LKR",
            ["IN"] = "INR",
            ["US"] = "USD",
            ["GB"] = "GBP",
            ["AE"] = "AED",
            ["SA"] = "SAR",
            ["AU"] = "AUD",
            ["CA"] = "CAD",
            ["SG"] = "SGD",
            ["MY"] = "MYR",
            ["PK"] = "PKR",
            ["BD"] = "BDT",
            ["NP"] = "NPR",
            ["MV"] = "MVR",
            ["TH"] = "THB",
            ["JP"] = "JPY",
            ["ZA"] = "ZAR",
            ["NZ"] = "NZD",
            ["KE"] = "KES",
        };

        // The indexer overwrites rather than throws, so a country listed here and above would end
        // up on EUR.
        foreach (var c in "DE FR IT ES NL BE IE PT AT FI GR LU SK SI EE LV LT MT CY HR".Split(' '))
        {
            map[c] = "EUR";
        }

        return map;
    }

    /// <summary>
    /// The code is trimmed before lookup, so " usd" counts as known.
    /// </summary>
    public static bool IsKnown(string? code) =>
        !string.IsNullOrWhiteSpace(code) && ByCode.ContainsKey(code.Trim());

    /// <summary>
    /// Describes a currency, falling back to plain "XYZ" if we don't really know it — a plan can
    /// be priced in a currency this catalogue doesn't model, and a page shouldn't fall over for it.
    /// </summary>
    public static CurrencyInfo Info(string? code) =>
        code is not null && ByCode.TryGetValue(code.Trim(), out var info)
            ? info
            : new CurrencyInfo(code?.Trim().ToUpperInvariant() ?? "", code?.Trim().ToUpperInvariant() ?? "", code ?? "", 2);

    /// <summary>Formats an amount for display: "Rs 9,000", "$10", "AED 12.50".</summary>
    public static string Format(decimal amount, string code)
    {
        // Info never returns null. For an unlisted "XYZ" the symbol is the code itself and
        // precision is 2, so 12.5 is written "XYZ 12.50".
        var info = Info(code);

        // Whole amounts are written without decimals; others use the catalogue's precision.
        var decimals = info.Decimals == 0 || amount == decimal.Truncate(amount) ? 0 : info.Decimals;
        // Invariant "N" formatting uses comma grouping and a dot decimal point. With zero decimals
        // it rounds, so 9000.6 LKR becomes "9,001".
        var number = amount.ToString("N" + decimals, CultureInfo.InvariantCulture);

        // Symbols ending in a letter, like "Rs" or "AED", take a space; "$" and "₹" don't.
        return info.Symbol.Length > 1 && char.IsLetter(info.Symbol[^1])
            ? $"{info.Symbol} {number}"
            : $"{info.Symbol}{number}";
    }

    // --- detection ---------------------------------------------------------

    /// <summary>
    /// Resolves which listed currency to show a visitor, best evidence first: their explicit pick,
    /// then one we remembered for them, then their country, then the country their browser
    /// language names.
    ///
    /// <para>
    /// When none of these points at one of <paramref name="available"/>, USD is used if offered,
    /// otherwise the first offered currency, otherwise <paramref name="fallback"/>.
    /// </para>
    /// </summary>
    public static string? Detect(
        string? chosen, string? cookie, string? country,
        string? acceptLanguage, IReadOnlyCollection<string> available, string fallback)
    {
        // Each Resolve trims and upper-cases its candidate, then checks it with the collection's
        // own Contains. For a plain list or array that check is case-sensitive, so offered codes
        // should be upper-case. Example: country "DE" with "USD" and "EUR" offered gives EUR. If
        // instead "en-IN" is the only hint and "INR" isn't offered, every step gives null.
        var fromSources = Resolve(chosen, available)
            ?? Resolve(cookie, available)
            ?? Resolve(FromCountry(country), available)
            ?? Resolve(FromCountry(CountryFromLanguage(acceptLanguage)), available);

        if (fromSources is not null)
        {
            return fromSources;
        }

        // Nothing matched: USD when it is offered, otherwise the first offered currency.
        if (available.Contains("USD"))
        {
            return "USD";
        }

        // fallback is reached only when available is empty. Otherwise the result is whichever code
        // the collection enumerates first.
        return available.FirstOrDefault() ?? fallback;
    }

    /// <summary>
    /// The currency a country trades in, or null where the country isn't in the map.
    /// </summary>
    public static string? FromCountry(string? country) =>
        !string.IsNullOrWhiteSpace(country) && ByCountry.TryGetValue(country.Trim(), out var code) ? code : null;

    /// <summary>
    /// Reduces an <c>Accept-Language</c> header to the first region it names: "en-US,en;q=0.9" → "US".
    /// </summary>
    public static string? CountryFromLanguage(string? acceptLanguage)
    {
        if (string.IsNullOrWhiteSpace(acceptLanguage))
        {
            return null;
        }

        // In header order, ignoring the weights.
        foreach (var tag in acceptLanguage.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Drops any weight, so "en-GB;q=0.8" becomes "en-GB".
            var lang = tag.Split(';')[0].Trim();
            // The last dash is used, so "zh-Hant-TW" gives "TW". "sr-Latn" has four letters after
            // its dash and "es-419" has three, so neither names a country here.
            var dash = lang.LastIndexOf('-');

            // "en-US" gives "US"; a bare "en" or "si" carries no country at all.
            if (dash > 0 && lang.Length - dash - 1 == 2)
            {
                // This returns at the first tag that names a region. For "en,en-GB" the bare "en"
                // yields nothing and the loop goes on to "GB".
                return lang[(dash + 1)..].ToUpperInvariant();
            }

            // Sinhala and Tamil tags name no country; they are taken as Sri Lanka.
            if (lang.Equals("si", StringComparison.OrdinalIgnoreCase) ||
                lang.Equals("ta", StringComparison.OrdinalIgnoreCase))
            {
                // This is reached only for a bare "si" or "ta". "ta-IN" already returned "IN"
                // above.
                return "LK";
            }
        }

        // No tag had a two-letter region or was a bare Sinhala or Tamil tag.
        return null;
    }

    private static string? Resolve(string? code, IReadOnlyCollection<string> available) =>
        // Codes are trimmed and upper-cased before matching.
        code is not null && available.Contains(code.Trim().ToUpperInvariant()) ? code.Trim().ToUpperInvariant() : null;

    // --- marketing prices ---------------------------------------------------

    /// <summary>
    /// What to <i>show</i> a figure at, given what it really costs.
    ///
    /// <para>
    /// In currencies without decimals, amounts of 100 or more land just under the nearest ten
    /// (16,000 → 15,999) and smaller ones round up to a whole unit. Other currencies land just
    /// under the next whole unit ($57 → $56.99).
    /// </para>
    /// </summary>
    public static decimal Marketing(decimal value, string code)
    {
        // Zero and negative values both show as 0.
        if (value <= 0)
        {
            return 0;
        }

        // Unlisted codes take the two-decimal branch, because Info gives them precision 2.
        if (Info(code).Decimals == 0)
        {
            // Small amounts: round up to a whole; large amounts: just under the nearest ten.
            if (value >= 100m)
            {
                // Halves round away from zero. For 15,995, 1,599.5 becomes 1,600, which gives
                // 15,999. For 104, 10.4 becomes 10, which gives 99.
                var tens = Math.Round(value / 10m, MidpointRounding.AwayFromZero);

                // For 16,000 this is 1,600 × 10 − 1 = 15,999.
                return Math.Max(9m, tens * 10m - 1);
            }

            // Below 100, 42.3 shows as 43.
            return Math.Ceiling(value);
        }

        // Both 57 and 56.20 end at 56.99, because their ceilings are both 57. A value of 0.30
        // shows as 0.99.
        return Math.Max(0.99m, Math.Ceiling(value) - 0.01m);
    }

    // --- indicative conversion ---------------------------------------------

    /// <summary>
    /// Rough, fixed rates per Sri Lankan rupee, for gauging what a flat LKR charge is worth in
    /// another currency. It is <b>not</b> a price, and nothing is billed at it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, decimal> IndicativePerLkr = new Dictionary<string, decimal>
    {
        ["USD"] = 0.0033333333333333333333333333m,
        ["INR"] = 0.28m,
        ["EUR"] = 0.0030769230769230769230769231m,
        ["GBP"] = 0.0026315789473684210526315789m,
        ["AED"] = 0.0121951219512195121951219512m,

        ["AUD"] = 0.005m,
        ["SGD"] = 0.0044444444444444444444444444m,
        ["MYR"] = 0.0153846153846153846153846154m,
    };
}
