/*
 * Runs three independent read-only queries: stock-tracked standard products filtered and sorted by
 * name, on-hand totals keyed by product id, and the tenant's category names keyed by id.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    private async Task<(List<Product> ProductRows, Dictionary<Guid, decimal> StockByProduct, Dictionary<Guid, string> CategoryNameById)> StockBaseAsync(
        ReportParams p, CancellationToken ct)
    {
        var productsQ = _db.Products.AsNoTracking().Where(x => x.TrackStock && x.Kind == ProductKind.Standard);
        if (p.CategoryId != null)
            productsQ = productsQ.Where(x => x.CategoryId == p.CategoryId || x.SubCategoryId == p.CategoryId);
        if (p.SupplierId != null)
            productsQ = productsQ.Where(x => x.DefaultSupplierId == p.SupplierId);
        var productRows = await productsQ.OrderBy(x => x.Name).ToListAsync(ct);

        var balanceQ = _db.StockBalances.AsNoTracking().AsQueryable();
        if (p.BranchId != null)
            balanceQ = balanceQ.Where(x => x.BranchId == p.BranchId);
        var balanceRows = await balanceQ.Select(x => new { x.ProductId, x.OnHand }).ToListAsync(ct);
        // Balances aren't limited to the loaded products, and products without balance rows get no
        // key; with no branch, 5 and 3 on hand in two branches sum to 8.
        var stockByProduct = balanceRows.GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.Sum(y => y.OnHand));

        // IgnoreQueryFilters drops every global filter, so the tenant check is re-added by hand.
        var categoryNameById = await _db.Categories.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.TenantId == _ctx.TenantId)
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        return (productRows, stockByProduct, categoryNameById);
    }
}
