using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>
/// Execute a filter against the reporting data source.
/// </summary>
public sealed partial class ReportEngine
{
    /// <summary>Build the results of a filter evaluation.</summary>
    public partial record struct Result;

    /// <summary>Per-cashier aggregation.</summary>
    private sealed record CashierStat(
        Guid Id,
        int Bills,
        decimal Sales,
        decimal Discounts,
        decimal Returns,
        int Lines,
        int PriceEdits,
        int Overrides);
}
