/*
 * Lists products whose current stock covers at most 14 days at their recent net sales rate, and
 * suggests a quantity to order. Posted sale lines in the window are summed per product, with
 * refunds subtracted. Each selling product then gets a daily rate, days of cover, a suggested
 * order and a status. Row cells and columns are built in the same order, so the optional cost cell
 * lines up with its optional column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using R = TelsaTia.Contracts.ReportColumnKind;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    // ----------------------------------------------------------------------
    // At-risk stock. A trading-business help:
    // from units sold in a window, how long does the current stock last, and
    // what reorder would cover a fortnight. Read-only; touches no ledger.
    // ----------------------------------------------------------------------
    private async Task<Result> StockOutForecast(ReportParams p, bool showCost, CancellationToken ct)
    {
        var (products, onHand, catName) = await StockBaseAsync(p, ct);
        // Keeps the window between 7 and 365 days, so Days = 3 becomes 7 and Days = 400 becomes
        // 365.
        var period = Math.Clamp(p.Days, 7, 365);
        var since = _clock.UtcNow.AddDays(-period);

        // Quantity sold (adds minus refund returns) per product over the window.
        var soldQ = _db.SaleLines.AsNoTracking()
            .Join(_db.Sales.AsNoTracking(),
                l => l.SaleId, s => s.Id, (l, s) => new { l, s })
            .Where(x => x.s.OccurredAtUtc >= since && x.s.Status == SaleStatus.Posted)
            .Select(x => new
            {
                x.l.ProductId, x.l.Quantity, x.s.Kind, x.s.BranchId,
            });
        if (p.BranchId is Guid branchId) soldQ = soldQ.Where(x => x.BranchId == branchId);
        var soldRows = await soldQ.ToListAsync(ct);
        // Sums in memory, so a product with 10 units sold and 2 refunded counts as 8.
        var sold = soldRows
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Kind == SaleKind.Refund ? -x.Quantity : x.Quantity));

        // Looks up supplier names only for default suppliers of the products in the report.
        var sids = products.Where(x => x.DefaultSupplierId.HasValue)
            .Select(x => x.DefaultSupplierId!.Value).Distinct().ToList();
        var supName = await _db.Suppliers.AsNoTracking()
            .Where(s => sids.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var projected = new List<(decimal Risk, string Name, object[] Row)>();
        foreach (var v in products)
        {
            var onHandQty = onHand.GetValueOrDefault(v.Id);
            var soldQty = sold.GetValueOrDefault(v.Id);
            // Skipping zero or negative net sales also keeps soldQty above zero, so the division
            // below cannot be by zero.
            if (soldQty <= 0) continue;             // not selling: slow-moving report's job
            var perDay = soldQty / period;
            // With 20 on hand and 60 sold over 30 days, perDay is 2 and cover is 10, which counts
            // as at risk.
            var cover = onHandQty <= 0 ? 0m : onHandQty * period / soldQty;
            if (cover > ForecastTargetDays) continue;              // comfortable: not at risk
            // Negative stock counts as zero. In the example above, 2 × 14 − 20 gives a suggested
            // order of 8.
            var target = Math.Max(0m, soldQty * ForecastTargetDays / period - Math.Max(onHandQty, 0m));
            // Products sold in whole units round up, so 7.2 becomes 8.
            target = v.AllowDecimalQty ? Math.Round(target, 2) : Math.Ceiling(target);
            var status = onHandQty <= 0 ? "Out of stock"
                : cover < 3m ? "Critical"
                : cover < 7m ? "Low" : "Reorder soon";
            var cs = new List<object?>
            {
                v.Sku, v.Name,
                v.CategoryId is Guid cid ? catName.GetValueOrDefault(cid) : null,
                v.DefaultSupplierId is Guid sid ? supName.GetValueOrDefault(sid) : null,
                onHandQty, soldQty, Math.Round(perDay, 2), Math.Round(cover, 1), target,
            };
            // Adds the cost cell before status so the row matches the optional column added below.
            if (showCost) cs.Add(Math.Round(target * v.CostPrice, 2));
            cs.Add(status);
            projected.Add((cover, v.Name, cs.ToArray()));
        }
        // Sorts by lowest cover first, so out-of-stock rows (cover 0) lead, with ties ordered by
        // name.
        var rows = projected.OrderBy(r => r.Risk).ThenBy(r => r.Name).Select(r => r.Row).ToList();

        var cols = new List<ReportColumn>
        {
            C("SKU", R.Text), C("Product", R.Text), C("Category", R.Text), C("Supplier", R.Text),
            C("On hand", R.Number), C("Sold in window", R.Number), C("Avg per day", R.Number),
            C("Days of cover", R.Number), C("Suggested order", R.Number, total: true),
        };
        if (showCost) cols.Add(C("Order value (cost)", R.Money, total: true));
        cols.Add(C("Status", R.Text));
        // Status is always the last column, whether or not the cost column is present.
        var statusIndex = cols.Count - 1;
        IReadOnlyList<ReportKpi> kpis =
        [
            new("Out of stock but selling", rows.Count(r => Equals(r[statusIndex], "Out of stock")).ToString()),
            new("Run out within a week", rows.Count(r => Equals(r[statusIndex], "Critical")).ToString()),
        ];
        return new Result(cols, rows, kpis,
            $"Based on the last {period} days of sales. Suggested order = enough to cover the next {ForecastTargetDays:0} days at that rate. Products with no sales in the window are in Slow-moving stock instead.");
    }
}
