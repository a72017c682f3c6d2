/*
 * Two immutable records carry product data; the lookup record can hold another lookup record as
 * its deposit product, and its trailing parameters default to zero, false or null, so callers may
 * omit them.
 */
using TelsaTia.Domain.Catalog;

namespace TelsaTia.Contracts;

/// <summary>Lookup read-model with all scan/sell flags the POS terminal cares about.</summary>
public sealed record ProductLookupDto(
    Guid Id, string Sku, string Name, string Unit,
    decimal Price, decimal? Mrp, decimal TaxRate, decimal OnHand,
    bool TrackBatches, bool RequiresPrescription, bool IsControlled, bool AgeRestricted,
    bool IsWeighed, string? KitchenStation, decimal? ScannedQuantity,
    IReadOnlyList<BatchLookupDto> Batches,
    bool AllowDecimal = false,
    decimal CostPrice = 0m,
    Guid? CategoryId = null,
    Guid? SubCategoryId = null,
    decimal ReorderLevel = 0m,
    IReadOnlyList<PriceOptionDto>? Prices = null,
    ProductLookupDto? DepositProduct = null,
    bool IsContainerDeposit = false,
    bool TracksSerial = false,
    int WarrantyMonths = 0);

/// <summary>
/// If callers omit every argument but Q, they get the first page of 40 results, filtered by
/// ProductFilter.All and limited to no category or subcategory; Q itself may be null.
/// </summary>
public sealed record ProductSearchRequest(
    string? Q,
    ProductFilter Filter = ProductFilter.All,
    Guid? CategoryId = null,
    Guid? SubCategoryId = null,
    int Page = 1,
    int PageSize = 40);
