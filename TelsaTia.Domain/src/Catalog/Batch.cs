using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>One received lot of a batch-tracked product, with its own expiry and prices.</summary>
public class Batch : TenantEntity
{
    public Guid ProductId { get; set; }
    public string BatchNo { get; set; } = "";
    /// <summary>null = does not expire.</summary>
    public DateOnly? ExpiryDate { get; set; }
    public decimal CostPrice { get; set; }
    public decimal? Mrp { get; set; }
    /// <summary>null = sells at the product's price.</summary>
    public decimal? SellingPrice { get; set; }

    /// <summary>A batch is expired once its expiry date has passed; on the date itself it still sells.</summary>
    public bool IsExpired(DateOnly today) => ExpiryDate is { } expiry && expiry < today;
}
