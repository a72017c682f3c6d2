/*
 * Two immutable records carry till cash movements, one for logging a movement and one for each
 * listed row, both typed by the domain's CashMovementType.
 */
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>
/// BranchId and Date default to null, so callers may pass only the first six values.
/// </summary>
public sealed record CashMovementRequest(
    CashMovementType Type,
    decimal Amount,
    Guid? CategoryId,
    string? Reference,
    string? PaidTo,
    string? Note,
    Guid? BranchId = null,
    DateOnly? Date = null);

/// <summary>
/// Amount and DrawerEffect are separate fields, so the drawer figure is not computed here.
/// </summary>
public sealed record CashMovementRow(
    Guid Id,
    string DocumentNo,
    DateTime OccurredAtUtc,
    string BranchName,
    string TerminalCode,
    CashMovementType Type,
    string Category,
    decimal Amount,
    decimal DrawerEffect,
    string? Reference,
    string? PaidTo,
    string? Note,
    string? CreatedBy,
    bool IsVoided,
    string? BankAccountName);
