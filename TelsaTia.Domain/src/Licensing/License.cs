/*
 * Defines a subscription package with its prices, feature flags, usage limits and pricing-page
 * text. It also defines an extra per-currency price row for a package. A PackagePrice links to its
 * Package only through PackageId and carries its own currency code, which has a different default
 * from Package's.
 */
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;

namespace TelsaTia.Domain.Licensing;

// Lives on LicensingAuth, NOT on a store server — so the tenant key and feature
// flags live here where a desktop without store network access can never reach
// them (BlueprintV3 §16.2).

public class Package : Entity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Tagline { get; set; }
    // Your own words, shown on the pricing page: what the package is and who
    // it's for. Optional — a package without them just shows none.
    public string? Description { get; set; }
    // One per line. Shown under the price — what the package delivers.
    public string? Highlights { get; set; }
    public string CurrencyCode { get; set; } = "LKR";
    public decimal PriceMonthly { get; set; }
    public decimal PriceYearly { get; set; }
    public int TrialDays { get; set; } = 14;
    public FeatureFlags Features { get; set; }
    /// <summary>
    /// These limits are plain ints with no sentinel handled in this class.
    /// </summary>
    public int MaxBranches { get; set; }
    public int MaxTerminals { get; set; }
    public int MaxUsers { get; set; }
    public int MaxProducts { get; set; }
    public int MaxSalesPerMonth { get; set; }
    public bool AllowDesktopTill { get; set; } = true;
    public bool AllowOfflineSelling { get; set; } = true;
    // Hidden from the pricing page when false — for custom/trial plans
    // assigned manually rather than bought off the shelf.
    public bool IsPublic { get; set; } = true;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Splits Highlights on newlines, trims each piece and drops empty ones. A null value or blank
    /// lines give no entries, and the carriage return left by a Windows line ending is removed by
    /// the trimming.
    /// </summary>
    public IEnumerable<string> HighlightLines =>
        (Highlights ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

public class PackagePrice : Entity
{
    public Guid PackageId { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public decimal PriceMonthly { get; set; }
    public decimal PriceYearly { get; set; }
}
