using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>
/// A sellable item. Unit, AllowDecimalQty and TaxRate are copies taken from the linked unit and
/// tax, so a till can price and check quantities without reading those masters.
/// </summary>
public class Product : SyncEntity
{
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";

    public Guid? CategoryId { get; set; }
    public Guid? SubCategoryId { get; set; }
    public ProductKind Kind { get; set; }

    public Guid? UnitId { get; set; }
    /// <summary>The unit's code, e.g. "pcs" or "kg".</summary>
    public string Unit { get; set; } = "pcs";
    public bool AllowDecimalQty { get; set; }

    public Guid? TaxId { get; set; }
    /// <summary>Tax percentage, e.g. 18 for 18 %.</summary>
    public decimal TaxRate { get; set; }
    public Guid? DefaultSupplierId { get; set; }

    public decimal CostPrice { get; set; }
    public decimal SellingPrice { get; set; }
    /// <summary>Maximum retail price; null or 0 sets no ceiling.</summary>
    public decimal? Mrp { get; set; }

    /// <summary>A style is the header of size / colour variants and is never sold itself.</summary>
    public bool IsStyle { get; set; }
    /// <summary>The style this variant belongs to.</summary>
    public Guid? ParentProductId { get; set; }
    public string? Size { get; set; }
    public string? Colour { get; set; }

    public bool TrackStock { get; set; } = true;
    public bool TrackBatches { get; set; }
    public bool IsWeighed { get; set; }
    public bool RequiresPrescription { get; set; }
    public bool IsControlled { get; set; }
    public bool AgeRestricted { get; set; }

    /// <summary>Alcohol strength in percent by volume.</summary>
    public decimal AlcoholPercent { get; set; }
    /// <summary>Volume of one unit in millilitres.</summary>
    public decimal VolumeMl { get; set; }
    /// <summary>Excise per litre of pure alcohol.</summary>
    public decimal ExciseRatePerLitre { get; set; }
    public decimal ExciseFixedPerUnit { get; set; }
    /// <summary>The product is itself a container deposit (e.g. a bottle deposit).</summary>
    public bool IsContainerDeposit { get; set; }
    /// <summary>The deposit product booked alongside this one.</summary>
    public Guid? DepositProductId { get; set; }

    public bool TracksSerial { get; set; }
    public int WarrantyMonths { get; set; }

    public decimal ReorderLevel { get; set; }
    public string? KitchenStation { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Litres of pure alcohol in one unit: 750 ml at 40 % holds 0.3 L.</summary>
    public decimal PureAlcoholLitres() => VolumeMl / 1000m * AlcoholPercent / 100m;

    /// <summary>
    /// Excise inside one unit: the rate per litre of pure alcohol on the unit's pure alcohol, plus
    /// the fixed duty per unit. 0.3 L at 100.00 per litre plus 5.00 fixed gives 35.00.
    /// </summary>
    public decimal ExcisePerUnit() => ExciseRatePerLitre * PureAlcoholLitres() + ExciseFixedPerUnit;
}
