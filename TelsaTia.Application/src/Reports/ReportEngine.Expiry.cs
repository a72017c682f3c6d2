/*
 * Lists batches expiring on or before today plus a clamped window. It loads those batches first,
 * then their non-zero balances, optionally for one branch, and looks up products and branch names
 * in memory. Only positive quantities become rows, sorted by the yyyy-MM-dd expiry text, which
 * orders by date.
 */
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    /// <summary>Stock that has gone past its use-by date, or will within the chosen number of days.</summary>
    public async Task<Result> Expiry(ReportParams p, CancellationToken ct)
    {
        // Days is clamped to 1..3650, so 0 or a negative value still gives a one-day window (today
        // plus 1).
        var limit = _clock.Today.AddDays(Math.Clamp(p.Days, 1, 3650));
        var batches = await _db.Batches.AsNoTracking().Where(b => b.ExpiryDate != null && b.ExpiryDate <= limit).ToDictionaryAsync(b => b.Id, ct);
        var ids = batches.Keys.ToList();
        var q = _db.StockBalances.AsNoTracking().Where(x => ids.Contains(x.BatchId) && x.OnHand != 0);
        if (p.BranchId is { } br) q = q.Where(x => x.BranchId == br);
        var stock = await q.ToListAsync(ct);
        var pids = batches.Values.Select(b => b.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(x => pids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var today = _clock.Today;
        var rows = stock.Where(x => x.OnHand > 0).Select(x =>
        {
            // The batch lookup cannot miss, since the stock query used these ids. With no batch
            // cost, a product cost of 2.50 and 4 on hand give a value of 10.00.
            var b = batches[x.BatchId]; var p2 = products.GetValueOrDefault(b.ProductId); var cost = b.CostPrice != 0 ? b.CostPrice : p2?.CostPrice ?? 0;
            // A batch expiring today counts as Expiring; only earlier dates are Expired.
            return new object[] { p2?.Sku ?? "", p2?.Name ?? "—", b.BatchNo ?? b.Id.ToString()[..8], b.ExpiryDate!.Value.ToString("yyyy-MM-dd"), b.ExpiryDate!.Value < today ? "Expired" : "Expiring", branches.GetValueOrDefault(x.BranchId, ""), x.OnHand, Math.Round(x.OnHand * cost, 2) };
        }).OrderBy(r => (string)r[3]).ToList();
        return new Result(new[] { C("SKU"), C("Product"), C("Batch"), C("Expiry", ReportColumnKind.Date), C("Left"), C("Branch"), C("On hand", ReportColumnKind.Number, true), C("Value at cost", ReportColumnKind.Money, true) },
            rows, new[] { new ReportKpi("Batches", rows.Count.ToString()) }, null);
    }
}
