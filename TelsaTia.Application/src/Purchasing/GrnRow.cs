/*
 * Defines an immutable list-row record whose status type comes from the domain purchasing
 * namespace.
 */
using TelsaTia.Domain.Purchasing;

namespace TelsaTia.Application.Purchasing;

/// <summary>
/// As a record, rows compare equal by value across all ten fields.
/// </summary>
public sealed record GrnRow(
    Guid Id,
    string DocumentNo,
    DateOnly ReceivedDate,
    string SupplierName,
    string SupplierInvoiceNo,
    string BranchName,
    decimal GrandTotal,
    decimal Outstanding,
    string PoNo,
    GrnStatus Status);
