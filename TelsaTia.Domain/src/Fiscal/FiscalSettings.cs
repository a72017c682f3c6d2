using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Fiscal;

/// <summary>A tenant's e-invoicing settings; one row per tenant.</summary>
public class FiscalSettings : TenantEntity
{
    /// <summary>The tax system's code; null means MRA.</summary>
    public string? Provider { get; set; }
    public bool Enabled { get; set; }
    /// <summary>"Dev" or "Production".</summary>
    public string Environment { get; set; } = "Dev";
    public string? Tin { get; set; }
    public string? SiteId { get; set; }
    public FiscalMode SalesMode { get; set; }
    public string? TaxCodeMap { get; set; }

    /// <summary>How long, and up to what unsent amount, the shop may run without the authority.</summary>
    public int OfflineMaxHours { get; set; } = 24;
    public decimal OfflineMaxAmount { get; set; }
    public string? AlertEmail { get; set; }

    /// <summary>Provider-specific settings as JSON.</summary>
    public string? ConfigJson { get; set; }
    /// <summary>The provider's client secret, protected before it is stored.</summary>
    public string? SecretProtected { get; set; }

    /// <summary>Sales completed from this moment on are captured; null until capture starts.</summary>
    public DateTime? SinceUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
