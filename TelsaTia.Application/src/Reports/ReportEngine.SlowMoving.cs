/*
 * Assembles a stock report: it loads products through StockBaseAsync, looks up each product's
 * latest completed sale, builds one row per product with RowFor, and returns the columns, the rows
 * sorted by quantity on hand, and an item-count KPI.
 */
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    public async Task<Result> SlowMoving(ReportParams p, bool showCost, CancellationToken ct)
    {
        var (products, onHand, cats) = await StockBaseAsync(p, ct);
        var since = clock.UtcNow.AddDays(-Math.Clamp(p.Days, 1, 3650));
        // Joins sale lines to their sales, keeps only completed sales of kind Sale, and maps each
        // product id to its latest OccurredAtUtc.
        var lastSold = await db.SaleLines.AsNoTracking()
            .Join(db.Sales.AsNoTracking(), l => l.SaleId, s => s.Id, (l, s) => new { l, s })
            .Where(x => x.s.Kind == SaleKind.Sale && x.s.Status == SaleStatus.Completed)
            .GroupBy(x => x.l.ProductId)
            .Select(g => new { ProductId = g.Key, Last = g.Max(x => x.s.OccurredAtUtc) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Last, ct);

        // One row per product, its cells in the order of the columns below.
        object[] RowFor(Product pr)
        {
            var qty = onHand.GetValueOrDefault(pr.Id);
            DateTime? last = lastSold.TryGetValue(pr.Id, out var l) ? l : null;
            var row = new List<object?>
            {
                pr.Sku, pr.Name, pr.CategoryId is { } c ? cats.GetValueOrDefault(c) : null, qty,
                last is { } d ? ReportKit.D(ReportKit.LocalDay(d)) : null,
                last is { } d2 ? (decimal)(clock.UtcNow - d2).Days : null,
            };
            if (showCost) row.Add(Math.Round(qty * pr.CostPrice, 2));
            return row.ToArray()!;
        }

        // Index 3 is the "On hand" column, so the largest quantities come first.
        // Stock on hand with no sale since the start of the window.
        var rows = products.Where(pr => onHand.GetValueOrDefault(pr.Id) > 0 && !(lastSold.TryGetValue(pr.Id, out var l) && l >= since))
            .Select(pr => RowFor(pr)).OrderByDescending(r => (decimal)r[3]).ToList();

        var cols = new List<ReportColumn>
        {
            C("SKU", ReportColumnKind.Text,    false), C("Product", ReportColumnKind.Text, false),
            C("Category", ReportColumnKind.Text, false), C("On hand", ReportColumnKind.Number, true),
            C("Last sold", ReportColumnKind.Date, false), C("Days since", ReportColumnKind.Number, false),
        };
        // Stock value is appended last, and only for callers allowed to see cost.
        if (showCost) cols.Add(C("Stock value", ReportColumnKind.Money, true));
        // The Items KPI counts the rows, one per product.
        return new Result(cols, rows, [new ReportKpi("Items", rows.Count.ToString())], null);
    }
}
