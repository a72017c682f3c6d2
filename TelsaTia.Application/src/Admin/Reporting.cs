/*
 * Plain immutable records for report values; only Kpi derives anything, computing its percentage
 * from its two stored figures.
 */
using Microsoft.EntityFrameworkCore;
namespace TelsaTia.Application.Admin;

public sealed record Kpi(decimal Current, decimal Previous)
{
    /// <summary>Change versus the previous value in percent; null when the previous value is zero (no baseline to divide by).</summary>
    public decimal? ChangePercent => Previous == 0 ? null : Math.Round((Current - Previous) / Math.Abs(Previous) * 100, 1);
}
public sealed record TrendPoint(DateOnly Day, decimal Net, int Transactions, decimal PreviousNet);
public sealed record NamedAmount(string Name, decimal Amount, decimal Quantity = 0);
public sealed record BranchBar(Guid BranchId, string Name, decimal Net, int Transactions, decimal Margin);
public sealed record CashierBar(string Name, decimal Net, int Transactions, decimal AverageBasket);
