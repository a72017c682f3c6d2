/*
 * Holds the catalogue's product data shapes: a mutable form for adding or editing one product, an
 * immutable listing row with an optional variant count, and a generic paged envelope that works
 * out its page count from the total and the page size. Any row type, including the listing row,
 * can fill the envelope's items.
 */
namespace TelsaTia.Application.Catalog;

/// <summary>Mutable add/edit payload.</summary>
public sealed class ProductEditModel
{
    public Guid? Id { get; set; }
    /// <summary>
    /// Both text fields start as empty strings rather than null, so a fresh form can be read
    /// without null checks.
    /// </summary>
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";

    public Guid? CategoryId { get; set; }
    public Guid? SubCategoryId { get; set; }
    public TelsaTia.Domain.Catalog.ProductKind Kind { get; set; }
    public Guid? UnitId { get; set; }
    public Guid? TaxId { get; set; }
    public Guid? DefaultSupplierId { get; set; }

    public decimal CostPrice { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal? Mrp { get; set; }
    public decimal TaxRate { get; set; }
    public PriceBasis EntryBasis { get; set; }

    public bool IsStyle { get; set; }
    public Guid? ParentProductId { get; set; }
    public string? Size { get; set; }
    public string? Colour { get; set; }

    /// <summary>
    /// A new form starts with stock tracking on and the product active; the other flags start
    /// false.
    /// </summary>
    public bool TrackStock { get; set; } = true;
    public bool TrackBatches { get; set; }
    public bool IsWeighed { get; set; }
    public bool RequiresPrescription { get; set; }
    public bool IsControlled { get; set; }
    public bool AgeRestricted { get; set; }
    public decimal AlcoholPercent { get; set; }
    public decimal VolumeMl { get; set; }
    public decimal ExciseRatePerLitre { get; set; }
    public decimal ExciseFixedPerUnit { get; set; }
    public bool IsContainerDeposit { get; set; }

    public bool TracksSerial { get; set; }
    public int WarrantyMonths { get; set; }
    public string? DepositSku { get; set; }

    public decimal ReorderLevel { get; set; }
    public string? KitchenStation { get; set; }
    public string? Barcodes { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
}

/// <summary>One row of the product list. <paramref name="Variants"/> is the count
/// of a parent style's variants (0 by default).</summary>
public sealed record ProductListItem(
    Guid Id, string Sku, string Name, string? Category, string? SubCategory, string Unit,
    decimal SellingPrice, decimal? Mrp, decimal TaxRate, bool TrackBatches, bool IsActive, bool IsDeleted,
    bool IsStyle = false, int Variants = 0);

/// <summary>Simple paged envelope.</summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int PageNumber, int PageSize, int TotalCount)
{
    /// <summary>
    /// The total is divided as a double and rounded up, so 45 items at 20 per page give 2.25, then
    /// 3 pages. A page size of zero or below is treated as 1, which makes the page count equal to
    /// the total. A total of 0 gives 0 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)Math.Max(1, PageSize));
}
