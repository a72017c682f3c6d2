namespace TelsaTia.Application.Catalog;

/// <summary>
/// A batch of things to print a price card for, modelled as a <b>filter</b> — search text,
/// category, supplier, goods receipt, price changed since a date, items without a barcode —
/// rather than handcrafted per-product pairs. IncludeInactive defaults to false.
/// An explicit <see cref="ProductIds"/> selection picks products directly. All fields are optional.
/// </summary>
public sealed record LabelQuery(
    string? Search = null,
    Guid? CategoryId = null,
    Guid? SupplierId = null,
    DateTime? PriceChangedSinceUtc = null,
    bool OnlyWithoutBarcode = false,
    Guid? GoodsReceiptId = null,
    bool IncludeInactive = false,
    IReadOnlyList<Guid>? ProductIds = null);
