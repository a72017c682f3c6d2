/*
 * Defines the input for a supplier payment: each GrnAllocationInput pairs one goods receipt with
 * an amount, and SupplierPaymentRequest holds a list of them that may be null.
 */
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Purchasing;

/// <summary>
/// A single supplier payment split across one or more GRNs, either allocated automatically or by
/// the given chunks. ChequeDate post-dates the date (payable PDC).
/// </summary>
public sealed record GrnAllocationInput(Guid GoodsReceiptId, decimal Amount);

/// <summary>
/// Reference, ChequeDate, Note and Allocations are nullable, so a request can omit them.
/// </summary>
public sealed record SupplierPaymentRequest(
    Guid SupplierId,
    Guid BranchId,
    DateOnly Date,
    PaymentMethod Method,
    decimal Amount,
    string? Reference,
    DateOnly? ChequeDate,
    string? Note,
    bool AutoAllocate,
    IReadOnlyList<GrnAllocationInput>? Allocations);
