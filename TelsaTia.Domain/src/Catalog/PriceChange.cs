using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>Audit row for one price that a price run or a price-sheet upload changed.</summary>
public class PriceChange : TenantEntity
{
    /// <summary>Shared by every row written in the same run.</summary>
    public Guid RunId { get; set; }
    public string RunLabel { get; set; } = "";
    public Guid ProductId { get; set; }
    /// <summary>Set for branch prices only.</summary>
    public Guid? BranchId { get; set; }
    /// <summary>Set for batch prices only.</summary>
    public Guid? BatchId { get; set; }
    public PriceTarget Target { get; set; }
    public PriceChangeMode Mode { get; set; }
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
    public Guid? ChangedById { get; set; }
    public DateTime ChangedAtUtc { get; set; }

    /// <summary>New price less old price; negative for a decrease. Not stored.</summary>
    public decimal Difference => NewPrice - OldPrice;
}
