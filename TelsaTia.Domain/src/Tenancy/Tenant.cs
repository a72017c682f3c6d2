using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;

namespace TelsaTia.Domain.Tenancy;

/// <summary>A business (company) and its settings.</summary>
public class Tenant : TenantEntity
{
    public string Name { get; set; } = "";
    public IndustryPack Pack { get; set; }
    /// <summary>The switches the tenant has turned on (the licence may narrow them further).</summary>
    public FeatureFlags Features { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }

    public string CurrencyCode { get; set; } = "LKR";
    public bool PricesIncludeTax { get; set; }
    public string ReceiptFooter { get; set; } = "";
    /// <summary>VAT registration number printed on receipts.</summary>
    public string? TaxNo { get; set; }
    /// <summary>Business clock as minutes from UTC; null means the server default.</summary>
    public int? UtcOffsetMinutes { get; set; }

    public string? ExciseLicenceNo { get; set; }
    /// <summary>Days on which alcohol may not be sold, as comma-separated yyyy-MM-dd.</summary>
    public string? DryDays { get; set; }

    /// <summary>How long audit entries are kept; null keeps them forever.</summary>
    public int? AuditRetentionDays { get; set; }

    // Loyalty rules; null means the default applies.
    public decimal? LoyaltyEarnEvery { get; set; }
    public decimal? LoyaltyPointValue { get; set; }
    public int? LoyaltyMinRedeem { get; set; }
    public int? LoyaltyMaxRedeemPercent { get; set; }
    public int? LoyaltySilverAt { get; set; }
    public int? LoyaltyGoldAt { get; set; }

    // Expiry alert rules; null means the default applies.
    public int? ExpiryAlertDays { get; set; }
    public int? ExpiryCriticalDays { get; set; }
    public string? ExpiryAlertEmails { get; set; }
    public bool? ExpiryAlertIncludeLowStock { get; set; }
    public DateOnly? ExpiryAlertLastSent { get; set; }

    // Printed report layout.
    public string? ReportTitle { get; set; }
    public string? ReportHeaderLines { get; set; }
    public string? ReportFooter { get; set; }
    /// <summary>The logo as an image data URL.</summary>
    public string? ReportLogo { get; set; }
    public string ReportAccent { get; set; } = "#0f766e";
    public bool ReportShowPrintedBy { get; set; } = true;
    public bool ReportShowFilters { get; set; } = true;
    public int ReportFontSize { get; set; } = 11;

    /// <summary>True when every bit of the flag is among the tenant's own features.</summary>
    public bool Has(FeatureFlags flag) => (Features & flag) == flag;

    /// <summary>True when the day is on the dry-day list.</summary>
    public bool IsDryDay(DateOnly day) =>
        !string.IsNullOrWhiteSpace(DryDays)
        && DryDays.Split(',', StringSplitOptions.TrimEntries).Contains(day.ToString("yyyy-MM-dd"));
}
