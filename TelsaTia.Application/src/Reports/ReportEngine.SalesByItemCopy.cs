/*
 * Loads the tenant and its sales, flattens the sale lines that carry a product id, and groups them
 * into one display row per product. Quantities are formatted as whole numbers and money through
 * the tenant's currency. Rows are ordered by unformatted net sales, descending. The column list
 * mirrors the row shape, so the three profit cells and the three profit columns are added under
 * the same condition.
 */
using System;
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>Assembles a <see cref="Result"/> for one report definition from tenant-scoped sales data.</summary>
public sealed partial class ReportEngine
{
    public async Task<Result> RunAsync(ReportParams p, bool profitOnly,
        bool showCost, CancellationToken ct)
    {
        var tenant = await _tenants.GetAsync(ct);
        var d = await LoadSalesAsync(p, ct, false);

        // IgnoreQueryFilters drops the global filters, so the explicit TenantId comparison is what
        // limits the categories to the current tenant.
        var cats = await _db.Categories.AsNoTracking().IgnoreQueryFilters()
            .Where(c => c.TenantId == _ctx.TenantId).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var raw = d.Sales.SelectMany(s => s.Lines.Select(l => (s, l)))
            .Where(x => x.l.ProductId != null)
            .GroupBy(x => x.l.ProductId!.Value)
            .Select(g =>
            {
                var l = g.Select(x => x.l).ToList();
                // Lines are split by the sign of LineNetExTax, so a zero-value line counts as
                // sold; if the negative lines' quantities sum to -3, returned becomes 3.
                var sold = l.Where(x => x.LineNetExTax >= 0).Sum(x => x.Quantity);
                var returned = -l.Where(x => x.LineNetExTax < 0).Sum(x => x.Quantity);
                var net = l.Sum(x => x.Quantity);
                var sales = l.Sum(x => x.LineNetExTax);
                // Cost is per-line CostAtSale times Quantity, so lines with negative quantity
                // lower the total.
                var cost = l.Sum(x => x.CostAtSale * x.Quantity);
                string M(decimal v) => v.ToString("N0");
                string Money(decimal v) => tenant.Currency.Format(v);
                var row = new List<object?>
                {
                    l[0].Sku, l[0].Name,
                    d.Products.GetValueOrDefault(g.Key)?.CategoryId is { } cid && cats.TryGetValue(cid, out var cn) ? cn : "Uncategorized",
                    M(sold), M(returned), M(net), Money(sales)
                };
                if (profitOnly || showCost)
                {
                    row.Add(Money(cost));
                    row.Add(Money(sales - cost));
                    // For example, sales 200 and cost 150 give 25.0%; zero sales shows a dash
                    // instead of dividing by zero.
                    row.Add(sales == 0 ? "—"
                                       : $"{((sales - cost) / sales * 100m):N1}%");
                }
                // Sales stays a decimal in the tuple so the ordering compares numbers, not
                // formatted text.
                return (row: row.ToArray(), qty: net, sales);
            })
            .OrderByDescending(x => x.sales).Select(x => x.row).ToList();

        var cols = new List<ReportColumn>
        {
            C("SKU"), C("Product"), C("Category"),
            C("Sold", ReportColumnKind.Number, true), C("Returned", ReportColumnKind.Number, true), C("Net qty", ReportColumnKind.Number, true),
            C("Net sales (ex tax)", ReportColumnKind.Money, true)
        };
        if (profitOnly || showCost) cols.AddRange([C("Cost", ReportColumnKind.Money, true), C("Gross profit", ReportColumnKind.Money, true), C("Margin %", ReportColumnKind.Percent, false)]);
        // The headline counts product rows, not units sold.
        return new(cols, raw, [new("Items", raw.Count.ToString("N0"))], null);
    }
}
