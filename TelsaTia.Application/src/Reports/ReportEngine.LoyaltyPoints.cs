/*
 * Builds the loyalty points report by loading the points entries created inside the UTC window in
 * time order, then looking up names for the distinct customers they reference. Each entry becomes
 * one six-column row, and points are summed per kind into four headline figures returned with the
 * rows.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

// Loyalty points – what customers earned, spent, gave back on returns, and how the owner adjusted.
// Read-only and tenant-scoped. Earned, spent, returned and adjusted are the stored entries of each
// kind. The window is re-stated via ReportKit.Utc.
public sealed partial class ReportEngine
{
    public async Task<Result> LoyaltyLedger(ReportParams p, CancellationToken ct)
    {
        var (fromUtc, toUtc) = ReportKit.Utc(p.From, p.To);

        // The window is half-open: an entry stamped exactly at fromUtc is included, one at toUtc
        // is not.
        var entries = await _db.LoyaltyEntries.AsNoTracking()
            .Where(e => e.CreatedAtUtc >= fromUtc && e.CreatedAtUtc < toUtc)
            .OrderBy(e => e.CreatedAtUtc)
            .ToListAsync(ct);

        var ids = entries.Select(e => e.CustomerId).Distinct().ToList();
        // Query filters are switched off here, so the tenant match is written out by hand; a
        // customer not found prints as an empty name below.
        var names = await _db.Customers.AsNoTracking().IgnoreQueryFilters()
            .Where(c => c.TenantId == _ctx.TenantId && ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        var columns = new List<ReportColumn>
        {
            C("When", ReportColumnKind.DateTime), C("Customer", ReportColumnKind.Text),
            C("Kind", ReportColumnKind.Text), C("Bill", ReportColumnKind.Text),
            C("Points", ReportColumnKind.Number), C("Note", ReportColumnKind.Text),
        };
        var rows = entries.Select(e => new object[]
        {
            ReportKit.Dt(e.CreatedAtUtc),
            names.TryGetValue(e.CustomerId, out var name) ? name : string.Empty,
            e.Kind switch { LoyaltyKind.Earned => "Earned", LoyaltyKind.Used => "Spent", LoyaltyKind.Returned => "Taken back on return", _ => "Adjusted by hand" },
            e.SaleDocumentNo ?? string.Empty,
            e.Points,
            e.Note ?? string.Empty,
        }).ToList();

        var earned = entries.Where(e => e.Kind == LoyaltyKind.Earned).Sum(e => e.Points);
        var spent = entries.Where(e => e.Kind == LoyaltyKind.Used).Sum(e => e.Points);
        var returned = entries.Where(e => e.Kind == LoyaltyKind.Returned).Sum(e => e.Points);
        var adjust = entries.Where(e => e.Kind == LoyaltyKind.Adjusted).Sum(e => e.Points);

        // Spent and returned sums are shown negated, so a sum of -150 prints as 150; the adjusted
        // format prints 1200 as +1,200, -35 as -35 and zero as 0.
        var kpis = new List<ReportKpi>
        {
            new("Earned", earned.ToString("N0")),
            new("Spent", (-spent).ToString("N0")),
            new("Taken back on returns", (-returned).ToString("N0")),
            new("Adjusted by hand", adjust.ToString("+#,0;-#,0;0")),
        };

        return new Result(columns, rows, kpis,
            "Earned and taken-back points are worked out from the bill; spent points are the part of a bill paid with points.");
    }
}
