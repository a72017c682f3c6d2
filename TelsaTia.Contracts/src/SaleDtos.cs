/*
 * Immutable records for a printed receipt's line and payment entries; all amounts are decimal.
 */
namespace TelsaTia.Contracts;

public sealed record ReceiptLineDto(
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal LineTotal,
    string? BatchNo,
    // Bill-discount allocated to this line.
    decimal BillDiscountShare = 0m);

/// <summary>
/// Method is free text rather than an enum value.
/// </summary>
public sealed record ReceiptPaymentDto(string Method, decimal Amount);
