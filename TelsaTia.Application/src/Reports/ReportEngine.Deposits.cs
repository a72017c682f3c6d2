/*
 * Builds the deposit report for container-deposit products. It loads the deposit items, reads all
 * their completed sale lines in one query (limited to a branch if one is given) and reads their
 * stock balances. Each item's lines are then split in memory into period counts and all-time net
 * figures. Rows come out in item-name order, with one total KPI.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    /// <summary>
    /// DEPOSIT OWED. Per container-deposit item: bottles out, bottles back,
    /// and the money still held per item.
    ///
    /// Net out = charged-not-refunded. Empties on hand come from the stock
    /// balances of the deposit items.
    /// </summary>
    public async Task<Result> BottleDeposits(ReportParams p, CancellationToken ct)
    {
        // Rows follow this name order.
        List<TelsaTia.Domain.Catalog.Product> deps = await db.Products.AsNoTracking()
            .Where(x => x.IsContainerDeposit).OrderBy(x => x.Name).ToListAsync(ct);
        List<Guid> ids = deps.Select(x => x.Id).ToList();

        // Only completed sales count. There is no date filter here because the all-time columns
        // need every line.
        var lineQuery =
            from l in db.SaleLines.AsNoTracking()
            join s in db.Sales.AsNoTracking() on l.SaleId equals s.Id
            where ids.Contains(l.ProductId) && s.Status == SaleStatus.Completed
            select new { l.ProductId, l.Quantity, l.LineTotal, s.Kind, s.OccurredAtUtc, s.BranchId };
        // The branch filter narrows both the period and the all-time figures.
        if (p.BranchId is { } branchId) lineQuery = lineQuery.Where(x => x.BranchId == branchId);
        var lines = await lineQuery.ToListAsync(ct);

        (DateTime f1, DateTime t1) = ReportKit.Utc(p.From, p.To);
        // "Bottles still out" is an all-time figure. The period pick does not apply to it.
        IQueryable<TelsaTia.Domain.Inventory.StockBalance> bq = db.StockBalances.AsNoTracking()
            .Where(b => ids.Contains(b.ProductId));
        if (p.BranchId is { } br) bq = bq.Where(b => b.BranchId == br);
        var onHand = await bq.ToListAsync(ct);
        // With no branch given, balances from all branches are summed per item. An item with no
        // balance row shows 0 through GetValueOrDefault.
        var empties = onHand.GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.OnHand));

        var data = new List<object[]>();
        decimal totalOwed = 0;
        foreach (TelsaTia.Domain.Catalog.Product dep in deps)
        {
            var allTime = lines.Where(x => x.ProductId == dep.Id).ToList();
            // The period is half-open: lines at exactly t1 fall outside it.
            var inPeriod = allTime.Where(x => x.OccurredAtUtc >= f1 && x.OccurredAtUtc < t1).ToList();
            decimal charged = inPeriod.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Quantity);
            decimal refunded = inPeriod.Where(x => x.Kind == SaleKind.Refund).Sum(x => x.Quantity);
            // For example, 10 ever charged and 3 ever refunded gives 7 still out.
            decimal stillOut = allTime.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Quantity)
                             - allTime.Where(x => x.Kind == SaleKind.Refund).Sum(x => x.Quantity);
            // Money held comes from recorded line totals, not from the current SellingPrice times
            // stillOut, so past price changes are kept.
            decimal owed = allTime.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.LineTotal)
                         - allTime.Where(x => x.Kind == SaleKind.Refund).Sum(x => x.LineTotal);
            totalOwed += owed;
            data.Add([dep.Sku, dep.Name, dep.SellingPrice, charged, refunded, stillOut, owed,
                      empties.GetValueOrDefault(dep.Id)]);
        }

        // Each row's value order must match this column order.
        return new Result(
            [C("SKU", ReportColumnKind.Text, false),
             C("Deposit item", ReportColumnKind.Text, false),
             C("Deposit each", ReportColumnKind.Money, false),
             C("Charged (period)", ReportColumnKind.Number, true),
             C("Refunded (period)", ReportColumnKind.Number, true),
             C("Bottles still out (all time)", ReportColumnKind.Number, true),
             C("Deposit held (all time)", ReportColumnKind.Money, true),
             C("Empties on hand", ReportColumnKind.Number, true)],
            data,
            [new ReportKpi("Deposit held for customers", totalOwed.ToString("N2"))],
            "'Still out' is every deposit ever charged less every deposit refunded: bottles "
            + "customers have not brought back. Empties on hand are the empties taken back and "
            + "not yet returned to the supplier (return them with a stock adjustment).");
    }

}
