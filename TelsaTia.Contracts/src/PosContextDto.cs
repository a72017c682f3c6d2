/*
 * Three immutable records carry data only: checkout session context, stock-batch lookups and the
 * price choices offered at the till.
 */
using TelsaTia.Domain.Features;

namespace TelsaTia.Contracts;

/// <summary>
/// Permissions is the last parameter and defaults to null, so constructor calls may leave it out.
/// </summary>
public sealed record PosContextDto(
    Guid TenantId,
    string TenantName,
    Guid BranchId,
    string BranchName,
    string TerminalCode,
    Guid CashierId,
    string CashierName,
    IndustryPack Pack,
    IReadOnlyList<string> Features,
    string CurrencyCode,
    bool PricesIncludeTax,
    ShiftDto? OpenShift,
    bool IsAgent,
    string HardwareBaseUrl,
    IReadOnlyList<string>? Permissions = null);

/// <summary>
/// SellingPrice defaults to null when it is not supplied.
/// </summary>
public sealed record BatchLookupDto(
    Guid Id,
    string BatchNo,
    DateOnly? ExpiryDate,
    decimal OnHand,
    decimal? Mrp,
    bool Expired,
    decimal? SellingPrice = null);

/// <summary>
/// BatchId, BatchNo and OnHand are nullable, so an option need not name a batch.
/// </summary>
public sealed record PriceOptionDto(
    string Label,
    decimal Price,
    decimal? Mrp,
    Guid? BatchId = null,
    string? BatchNo = null,
    decimal? OnHand = null,
    DateOnly? ExpiryDate = null);
