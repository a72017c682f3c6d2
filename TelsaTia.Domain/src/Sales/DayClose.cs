/*
 * Records one branch's closed business day: who closed it and when, the net sales, cash to bank,
 * deposit and variance it closed at, and the time and reason of any reopening.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// One closed business day at a branch. <c>BusinessDate</c> is the date the boundary
/// sits on.
/// </summary>
public class DayClose : TenantEntity
{
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    /// <summary>
    /// Defaults to true, so a newly created record counts as closed unless code sets it otherwise.
    /// </summary>
    public bool IsClosed { get; set; } = true;
    public DateTime ClosedAtUtc { get; set; }
    public Guid? ClosedById { get; set; }
    public string? ClosedByName { get; set; }
    public string? Note { get; set; }

    // what the day closed at
    public decimal NetSales { get; set; }
    public decimal CashToBank { get; set; }
    public decimal Deposited { get; set; }
    public decimal Variance { get; set; }

    public DateTime? ReopenedAtUtc { get; set; }
    public string? ReopenReason { get; set; }
}
