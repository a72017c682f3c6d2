/*
 * Holds one branch's day-close figures and lists in a single immutable positional record with no
 * logic of its own.
 */
namespace TelsaTia.Application.Sales;

using TelsaTia.Domain.Sales;

/// <summary>
/// Records compare by value, but list members compare through their own Equals, so views holding
/// separate but equal List&lt;T&gt; or array instances are unequal.
/// </summary>
public sealed record DayCloseView(
    Guid BranchId,
    string BranchName,
    DateOnly Date,
    bool DepositsEnabled,
    IReadOnlyList<DayShiftRow> Shifts,
    IReadOnlyList<CollectionLine> Collections,
    decimal CustomerReceipts,
    decimal NetSales,
    decimal Returns,
    decimal Discounts,
    int Bills,
    decimal CashToBank,
    decimal PickupsDeposited,
    decimal DepositedByDay,
    decimal StillToBank,
    IReadOnlyList<DepositRow> Deposits,
    IReadOnlyList<(string Bank, decimal Amount)> ByBank,
    int OpenShifts,
    DayClose? Closed,
    bool CanClose,
    string CloseBlockedReason);
