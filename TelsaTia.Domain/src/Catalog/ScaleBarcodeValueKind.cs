namespace TelsaTia.Domain.Catalog;

/// <summary>What the value digits of a scale barcode hold.</summary>
public enum ScaleBarcodeValueKind
{
    Weight,
    Quantity,
    Price,
}
