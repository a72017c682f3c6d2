/*
 * Builds a price-change report for a chosen period. It loads the change records in range, then
 * fetches their products, branch names and user names in separate queries and joins them in memory
 * into eleven-value rows. The column headers in the Result follow the same order as each row
 * array. Two KPIs count the rows and the distinct runs.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    // ==========================================================
    // PRICE CHANGES — the retroactive report.
    // "Supplier X raised prices on 2026-05-01. What did everything cost before that date?"
    // PriceChangeRun + PriceChange are the WRITING run's permanent, branch-scoped evidence.
    // ==========================================================
    public async Task<Result> PriceChanges(ReportParams p, CancellationToken ct = default)
    {
        var (f, t) = ReportKit.Utc(p.From, p.To);

        // Sorting newest first means that when the cap applies, the oldest changes in the range
        // are the ones left out. The bounds are half-open, so a change stamped exactly at t is
        // excluded.
        var changes = await _db.PriceChanges.AsNoTracking()
            .Where(c => c.ChangedAtUtc >= f && c.ChangedAtUtc < t)
            .OrderByDescending(c => c.ChangedAtUtc)
            .Take(5000) // a report, not an export; keep it responsive
            .ToListAsync(ct);

        var ids = changes.Select(c => c.ProductId).Distinct().ToList();
        // Global query filters are bypassed here, so the tenant restriction is written out
        // explicitly. Products that the filters would otherwise hide still match.
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.TenantId == _ctx.TenantId && ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var users = await UserNamesAsync(changes.Where(c => c.ChangedById.HasValue).Select(c => c.ChangedById!.Value), ct);

        // Changes whose product was not found for this tenant are skipped. Change % is null when
        // the old value is zero; otherwise 4.00 to 5.00 gives 25.0.
        var rows = changes.Where(c => products.ContainsKey(c.ProductId)).Select(c => new object[]
        {
            ReportKit.Local(c.ChangedAtUtc), c.RunId, products[c.ProductId].Sku, products[c.ProductId].Name,
            c.Target.ToString(), c.BranchId is null ? "Shared" : branches.GetValueOrDefault(c.BranchId.Value) ?? "Branch",
            c.OldPrice, c.NewPrice, c.Difference,
            c.OldPrice == 0 ? (decimal?)null : Math.Round((c.NewPrice - c.OldPrice) / c.OldPrice * 100, 1),
            c.ChangedById is null ? "Import" : users.GetValueOrDefault(c.ChangedById.Value) ?? "User",
        }).ToList();

        // The Runs KPI counts distinct runs across all fetched changes, including any that were
        // skipped for a missing product.
        return new Result(
            new[]
            {
                C("When", ReportColumnKind.DateTime), C("Run", ReportColumnKind.Text), C("SKU", ReportColumnKind.Text),
                C("Product", ReportColumnKind.Text), C("What", ReportColumnKind.Text), C("Branch", ReportColumnKind.Text),
                C("Old", ReportColumnKind.Money), C("New", ReportColumnKind.Money), C("Change", ReportColumnKind.Money, total: true),
                C("Change %", ReportColumnKind.Percent), C("By", ReportColumnKind.Text),
            },
            rows,
            new[] { new ReportKpi("Price changes", rows.Count.ToString("N0")), new ReportKpi("Runs", changes.Select(c => c.RunId).Distinct().Count().ToString()) });
    }
}
