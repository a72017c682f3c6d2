/*
 * Totals stock movements per product into a report. One query fetches every movement up to the
 * period end and flags those before the period start. A second query loads the matching products
 * of the current tenant, optionally narrowed to a category. Movements are then grouped per product
 * in memory: a signed running sum gives closing stock, the signed sum before the period gives
 * opening stock, and movements inside the period are split into per-type columns. Products whose
 * figures are all zero are left out, and rows are sorted by product name.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    private async Task<Result> StockMovement(ReportParams p, CancellationToken ct)
    {
        // Only the period end bounds the query, because movements before the start are still
        // needed for the opening figure.
        var (fromUtc, toUtc) = ReportKit.Utc(p.From, p.To);
        var query = db.StockMovements.AsNoTracking()
            .Where(m => m.OccurredAtUtc < toUtc);
        // Without a branch filter, movements of all branches are summed together.
        if (p.BranchId is { } branchId)
            query = query.Where(m => m.BranchId == branchId);
        // Before is evaluated in the query, so each loaded movement carries whether it predates
        // the period.
        var movements = await query
            .Select(m => new
            {
                m.ProductId,
                m.Type,
                m.Quantity,
                Before = m.OccurredAtUtc < fromUtc,
            })
            .ToListAsync(ct);
        var productIds = movements.Select(m => m.ProductId).Distinct().ToList();
        // Global query filters are bypassed, so the tenant condition here is what limits products
        // to the current tenant.
        var productQuery = db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.TenantId == ctx.TenantId && productIds.Contains(x.Id));
        // A category matches a product through either its category or its sub-category.
        if (p.CategoryId is { } categoryId)
            productQuery = productQuery.Where(x => x.CategoryId == categoryId ||
                                                   x.SubCategoryId == categoryId);
        var products = await productQuery.ToDictionaryAsync(x => x.Id, ct);
        // Movements whose product was not loaded, because of the tenant or the category, are
        // discarded here.
        var rows = movements.Where(m => products.ContainsKey(m.ProductId))
            .GroupBy(m => m.ProductId)
            .Select(g =>
            {
                var running = decimal.Zero;
                var beforePeriod = decimal.Zero;
                var received = decimal.Zero;
                var saleOut = decimal.Zero;
                var customerReturn = decimal.Zero;
                var supplierReturn = decimal.Zero;
                var adjust = decimal.Zero;
                foreach (var m in g)
                {
                    // Ledger quantities carry their own sign (a sale is negative, a receipt
                    // positive), so they add up as they are.
                    // Every movement feeds the running total, so it ends as closing stock. For
                    // example, a receipt of 10 before the period and one of 5 inside it give
                    // opening 10, received 5 and closing 15.
                    running += m.Quantity;
                    // Movements before the period go into opening stock only and fill no other
                    // column.
                    if (m.Before)
                    {
                        beforePeriod += m.Quantity;
                        continue;
                    }
                    switch (m.Type)
                    {
                        // An opening balance inside the period changes closing stock but appears
                        // in no column.
                        case MovementType.OpeningBalance:
                            break;
                        case MovementType.Receipt:
                            received += m.Quantity;
                            break;
                        case MovementType.Sale:
                            saleOut += -m.Quantity;
                            break;
                        case MovementType.CustomerReturn:
                            customerReturn += m.Quantity;
                            break;
                        case MovementType.SupplierReturn:
                            supplierReturn += -m.Quantity;
                            break;
                        case MovementType.AdjustmentIn:
                        case MovementType.AdjustmentOut:
                        case MovementType.TransferIn:
                        case MovementType.TransferOut:
                        // Inward and outward adjustments, transfers (posted as adjustments) and
                        // wastage share one column and add the quantity as stored.
                        case MovementType.Wastage:
                            adjust += m.Quantity;
                            break;
                    }
                }

                var product = products[g.Key];
                // The row holds SKU, name, then seven decimal figures ending with closing; the
                // zero filter and the name sort below rely on these positions.
                return new object[]
                {
                    product.Sku,
                    product.Name,
                    beforePeriod, received, saleOut, customerReturn,
                    supplierReturn, adjust, running,
                };
            })
            .Where(r => r.Skip(2).Any(v => (decimal)v != 0))
            .OrderBy(r => (string)r[1])
            .ToList();
        // Column headers follow the same order as the row values.
        return new([
            C("SKU", ReportColumnKind.Text, false),
            C("Product", ReportColumnKind.Text, false),
            C("Opening", ReportColumnKind.Number, true),
            C("Received", ReportColumnKind.Number, true),
            C("Sold", ReportColumnKind.Number, true),
            C("Customer returns", ReportColumnKind.Number, true),
            C("Returned to supplier", ReportColumnKind.Number, true),
            C("Adjusted / wastage", ReportColumnKind.Number, true),
            C("Closing", ReportColumnKind.Number, true),
        ], rows, []);
    }
}
