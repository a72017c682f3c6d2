// Read-model records for the admin dashboard. Pure data.

using System;
using System.Collections.Generic;

namespace TelsaTia.Application.Admin;

/// <summary>
/// Sales and Returns are counts, while NetSales and Tax are decimal amounts for one branch on one
/// day.
/// </summary>
public sealed record BranchDaySummary(Guid BranchId, string BranchName, int Sales, int Returns, decimal NetSales, decimal Tax);

/// <summary>
/// ExpiryWindowDays defaults to 30 when a caller omits it; terminals are reported as two separate
/// counts, online and total.
/// </summary>
public sealed record DashboardModel(
    DateOnly Day,
    decimal NetSales,
    int Transactions,
    IReadOnlyList<BranchDaySummary> Branches,
    int TerminalsOnline,
    int TerminalsTotal,
    int LowStockItems,
    int ExpiringBatches,
    int OpenShifts,
    int ExpiryWindowDays = 30);
