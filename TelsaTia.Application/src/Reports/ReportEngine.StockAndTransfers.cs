/*
 * Builds the stock and transfer reports. Stock valuation and reorder both start from
 * StockBaseAsync, which returns products, on-hand quantities keyed by product id, and category
 * names. Transfers and transfer discrepancies both start from TransfersAsync, plus a name lookup
 * of every branch. Each report returns a Result made of columns, rows and headline KPIs, with an
 * optional note. Each row is an object array whose positions must match the column order. Some
 * KPIs read cells by position, so moving a column means updating those indices too.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>
/// The full catalogue of line-level reports. Each one reads its own data and shapes it into a grid and,
/// where the report is really one number, one fact.
/// </summary>
public sealed partial class ReportEngine
{
    /// <summary>
    /// Values every product whose stock is not zero at cost, at selling price, and as potential
    /// profit.
    /// </summary>
    private async Task<Result> StockValuation(ReportParams p, CancellationToken ct)
    {
        var (products, onHand, cats) = await StockBaseAsync(p, ct);

        // Zero-stock products are dropped, but negative ones are kept, so they reduce the totals.
        // For example, 3 on hand at cost 2.50 gives a stock value of 7.50, while -2 on hand gives
        // -5.00.
        var rows = products.Select(x => (x, c: onHand.GetValueOrDefault(x.Id)))
            .Where(t => t.c != 0)
            .Select(t => new object[]
            {
                t.x.Sku, t.x.Name, t.x.CategoryId is { } c ? cats.GetValueOrDefault(c) : null,
                t.c, t.x.Unit, t.x.CostPrice, Math.Round(t.c * t.x.CostPrice, 2),
                t.x.SellingPrice, Math.Round(t.c * t.x.SellingPrice, 2),
                Math.Round(t.c * (t.x.SellingPrice - t.x.CostPrice), 2),
            }).ToList();

        // Sums position 6 (stock value), so this headline equals that column's total. The
        // negative-lines KPI below reads position 3 (on hand) in the same way.
        var atCost = rows.Sum(r => (decimal)r[6]);
        return new(
            new[]
            {
                C("SKU"), C("Product"), C("Category"),
                C("On hand", ReportColumnKind.Number, total: true), C("Unit"),
                C("Cost", ReportColumnKind.Money), C("Stock value", ReportColumnKind.Money, total: true),
                C("Price", ReportColumnKind.Money),
                C("Retail value", ReportColumnKind.Money, total: true),
                C("Potential profit", ReportColumnKind.Money, total: true),
            }, rows,
            [
                new ReportKpi("Stock value at cost", atCost.ToString("N2")),
                new ReportKpi("Negative stock lines", rows.Count(r => (decimal)r[3] < 0).ToString()),
            ],
            null);
    }

    /// <summary>
    /// showCost adds one trailing money column. The rows and the column list each add it under the
    /// same flag, which keeps them aligned.
    /// </summary>
    private async Task<Result> Reorder(ReportParams p, bool showCost, CancellationToken ct)
    {
        var (products, onHand, cats) = await StockBaseAsync(p, ct);

        // Supplier names are one query for the whole set that is actually needed, not one per product.
        var sids = products.Where(x => x.DefaultSupplierId is not null).Select(x => x.DefaultSupplierId!.Value).Distinct().ToList();
        // A product with no default supplier, or whose supplier id is not found, gets a null
        // Supplier cell. Rows are later sorted by supplier name and then by product name.
        var suppliers = await _db.Suppliers.AsNoTracking().Where(s => sids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // What to order: enough to get back to twice the reorder level, never below zero,
        // and rounded up to a whole unit where the product does not allow a fractional quantity.
        var rows = products
            .Where(x => x.ReorderLevel > 0 && onHand.GetValueOrDefault(x.Id) <= x.ReorderLevel)
            .Select(x =>
            {
                // A product with no on-hand entry counts as holding 0.
                var have = onHand.GetValueOrDefault(x.Id);
                // For example, with a reorder level of 10 and 3.5 on hand, the order is 20 - 3.5 =
                // 16.5. This becomes 17 when the product does not allow decimal quantities.
                var buy = Math.Max(0, x.ReorderLevel * 2 - have);
                if (!x.AllowDecimalQty) buy = Math.Ceiling(buy);
                var row = new List<object?>
                {
                    x.Sku, x.Name,
                    x.CategoryId is { } c ? cats.GetValueOrDefault(c) : null,
                    x.DefaultSupplierId is { } sid ? suppliers.GetValueOrDefault(sid) : null,
                    have, x.ReorderLevel, buy,
                };
                // The order value is taken from the rounded-up quantity, so it matches the
                // Suggested order cell.
                if (showCost) row.Add(Math.Round(buy * x.CostPrice, 2));
                return row.ToArray();
            })
            .OrderBy(r => (string?)r[3])
            .ThenBy(r => (string?)r[1])
            .ToList();

        var columns = new List<ReportColumn>
        {
            C("SKU"), C("Product"), C("Category"), C("Supplier"),
            C("On hand", ReportColumnKind.Number), C("Reorder level", ReportColumnKind.Number),
            C("Suggested order", ReportColumnKind.Number, total: true),
        };
        if (showCost) columns.Add(C("Order value (cost)", ReportColumnKind.Money, total: true));

        return new(columns, rows, [new ReportKpi("Items to reorder", rows.Count.ToString())], "Suggested order = twice the reorder level minus what is on hand.");
    }

    /// <summary>
    /// The transfers in the period given, with their lines, limited to one branch (sending or receiving) when a branch is chosen.
    /// </summary>
    private async Task<List<StockTransfer>> TransfersAsync(ReportParams p, CancellationToken ct)
    {
        // Both ends of the period are inclusive. Lines are loaded eagerly because both transfer
        // reports sum or list them.
        var q = _db.StockTransfers.AsNoTracking().Include(t => t.Lines)
            .Where(t => t.TransferDate >= p.From && t.TransferDate <= p.To);
        // A transfer is included if the chosen branch is either its sender or its receiver.
        if (p.BranchId is { } b) q = q.Where(t => t.FromBranchId == b || t.ToBranchId == b);

        // Transfers on the same date are ordered by when they were created.
        return await q.OrderBy(t => t.TransferDate).ThenBy(t => t.CreatedAtUtc).ToListAsync(ct);
    }

    private async Task<Result> Transfers(ReportParams p, CancellationToken ct)
    {
        var list = await TransfersAsync(p, ct);
        // Every branch is loaded so that either end of a transfer can be named. An id that is not
        // found is shown as "?".
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Gives one row per transfer. Quantities and differences are summed across its lines, and
        // "Received on" stays null while the transfer has no received date.
        var rows = list.Select(t => new object[]
        {
            ReportKit.D(t.TransferDate), t.DocumentNo,
            branches.GetValueOrDefault(t.FromBranchId, "?"), branches.GetValueOrDefault(t.ToBranchId, "?"),
            t.Status.ToString(),
            t.Lines.Count, t.Lines.Sum(l => l.SentQuantity), t.Lines.Sum(l => l.ReceivedQuantity), t.Lines.Sum(l => l.Discrepancy),
            t.SentValue,
            t.ReceivedDate is { } d ? ReportKit.D(d) : null,
        }).ToList();

        return new(
            new[]
            {
                C("Date", ReportColumnKind.Date), C("Transfer"), C("From"), C("To"), C("Status"),
                C("Lines", ReportColumnKind.Number, total: true), C("Sent qty", ReportColumnKind.Number, total: true), C("Received qty", ReportColumnKind.Number, total: true),
                C("Difference", ReportColumnKind.Number, total: true), C("Value at cost", ReportColumnKind.Money, total: true),
                C("Received on", ReportColumnKind.Date),
            }, rows,
            [
                new ReportKpi("In transit", list.Count(t => t.Status == TransferStatus.InTransit).ToString()),
                new ReportKpi("With a difference", list.Count(t => t.HasDiscrepancy).ToString()),
            ],
            null);
    }

    private async Task<Result> TransferDiscrepancies(ReportParams p, CancellationToken ct)
    {
        var list = await TransfersAsync(p, ct);
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Takes only transfers with status Received, and within them only lines whose discrepancy
        // is not zero, giving one row per line. The date falls back to the transfer date, and the
        // reason falls back to the transfer's note. For example, a discrepancy of -2 at a unit
        // cost of 4.25 gives a value of -8.50.
        var rows = list.Where(t => t.Status == TransferStatus.Received).SelectMany(t =>
            t.Lines.Where(l => l.Discrepancy != 0).Select(l => new object[]
            {
                ReportKit.D(t.ReceivedDate ?? t.TransferDate), t.DocumentNo,
                branches.GetValueOrDefault(t.FromBranchId, "?"), branches.GetValueOrDefault(t.ToBranchId, "?"),
                l.Description, l.SentQuantity, l.ReceivedQuantity, l.Discrepancy,
                Math.Round(l.Discrepancy * l.UnitCost, 2),   // a negative number is stock that never arrived
                l.DiscrepancyReason ?? t.DiscrepancyNote,
            })).ToList();

        // The KPI counts line rows, not transfers, so a single transfer can add several.
        return new(
            new[]
            {
                C("Received", ReportColumnKind.Date), C("Transfer"), C("From"), C("To"), C("Item"),
                C("Sent", ReportColumnKind.Number, total: true), C("Received", ReportColumnKind.Number, total: true), C("Difference", ReportColumnKind.Number, total: true),
                C("Value", ReportColumnKind.Money, total: true), C("Reason"),
            }, rows,
            [new ReportKpi("Lines with a difference", rows.Count.ToString())],
            "A negative difference is stock that left the sending branch but never arrived: investigate before writing it off.");
    }
}
