/*
 * Loads completed sales for a period, then runs a second query for the products their lines
 * reference, and returns both together as a SaleData.
 */
using System.Runtime.CompilerServices;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    // The builders in the other parts name the primary constructor's services by these names.
    private IAppDbContext _db => db;
    private ICurrentContext _ctx => ctx;
    private IClock _clock => clock;
    private TenantSettingsProvider _tenants => settings;

    /// <summary>Loads completed sales in [p.From,p.To) for this tenant/branch.</summary>
    private async Task<SaleData> LoadSalesAsync(ReportParams p, CancellationToken ct, bool withPayments = true)
    {
        var (from, to) = ReportKit.Utc(p.From, p.To);
        IQueryable<Sale> q = _db.Sales.AsNoTracking().Include(s => s.Lines)
            .Where(s => s.OccurredAtUtc >= from && s.OccurredAtUtc < to && s.Status == SaleStatus.Completed);
        // Payments are joined only when asked, so with withPayments false each sale's Payments are
        // not loaded.
        if (withPayments) q = q.Include(s => s.Payments);
        if (p.BranchId is { } bid) q = q.Where(s => s.BranchId == bid);
        var sales = await q.ToListAsync(ct);

        // Distinct keeps each product id once, so a product sold on many lines is fetched only
        // once; with no sales the list is empty and the dictionary comes back empty.
        var ids = sales.SelectMany(s => s.Lines).Select(l => l.ProductId).Distinct().ToList();
        // IgnoreQueryFilters drops every global filter on Products, so the explicit TenantId
        // clause is what keeps other tenants' products out.
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.TenantId == _ctx.TenantId && ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);
        return new SaleData(sales, products);
    }
}
