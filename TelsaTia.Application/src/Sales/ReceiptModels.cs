/*
 * Immutable request records for recording receipts and applying credit set-offs, both listing
 * their invoice allocations as AllocationInput pairs.
 */
namespace TelsaTia.Application.Sales;

public sealed record AllocationInput(Guid InvoiceId, decimal Amount);

/// <summary>
/// Allocations is nullable, so handlers must accept both a null list and an empty one.
/// </summary>
public sealed record ReceiptRequest(
    Guid CustomerId, Guid BranchId, DateOnly Date,
    Domain.Sales.PaymentMethod Method, decimal Amount,
    string? Reference, string? Note, bool AutoAllocate,
    IReadOnlyList<AllocationInput>? Allocations);

public sealed record SetOffRequest(
    Guid CustomerId, Domain.Sales.CreditSourceType SourceType, Guid SourceId,
    IReadOnlyList<AllocationInput>? Allocations);
