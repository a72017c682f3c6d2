namespace TelsaTia.Application.Catalog;

/// <summary>
/// One product's worth of label data — everything a print-ready price card needs.
/// <see cref="Mrp"/> is nullable: a product may carry no MRP.
/// </summary>
public sealed record LabelRow(
    Guid ProductId,
    string Sku,
    string Name,
    string? Category,
    string Unit,
    string? Barcode,
    IReadOnlyList<string> Barcodes,
    decimal ShelfPrice,
    decimal? Mrp,
    decimal OnHand,
    DateTime? PriceChangedAtUtc,
    int Copies);
