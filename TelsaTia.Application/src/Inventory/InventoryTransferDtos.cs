/*
 * Immutable records describe a transfer request as lines of product, quantity and optional batch,
 * a receipt keyed by TransferId with per-line received quantities, and a list row whose Status
 * uses the domain TransferStatus type.
 */
using TelsaTia.Domain.Inventory;

namespace TelsaTia.Application.Inventory;

public sealed record TransferLineInput(Guid ProductId, decimal Quantity, Guid? BatchId = null);

/// <summary>
/// Id is nullable, so a request may come with or without one.
/// </summary>
public sealed record TransferRequest(
    Guid? Id,
    Guid FromBranchId,
    Guid ToBranchId,
    DateOnly TransferDate,
    string? Note,
    IReadOnlyList<TransferLineInput> Lines);

/// <summary>
/// Reason is optional per line, while DiscrepancyNote covers the whole receipt.
/// </summary>
public sealed record ReceiveLineInput(Guid LineId, decimal ReceivedQuantity, string? Reason);

public sealed record ReceiveTransferRequest(
    Guid TransferId,
    DateOnly ReceivedDate,
    string? DiscrepancyNote,
    IReadOnlyList<ReceiveLineInput> Lines);

public sealed record TransferRow(
    Guid Id,
    string DocumentNo,
    DateOnly TransferDate,
    string FromBranch,
    string ToBranch,
    TransferStatus Status,
    int Lines,
    decimal SentQty,
    decimal ReceivedQty,
    decimal DiscrepancyQty,
    decimal SentValue);
