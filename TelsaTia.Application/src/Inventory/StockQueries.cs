/*
 * Builds stock rows by reading stock balances, looking up their products and batches, and valuing
 * each row as on-hand quantity times a cost price. The paged method joins balances to products in
 * the database, counts the filtered set, then fetches one page and only that page's batches. The
 * unpaged method loads every balance for the branch and applies the search to products. The
 * expiring method starts from batches expiring by a date limit and works back to balances and
 * products. All reads are untracked, and batch details appear only where a balance's batch id is
 * found.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Catalog;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

public sealed class StockQueries
{
    private readonly IAppDbContext _db;
    /// <summary>
    /// Supplies today's date, used only by ExpiringAsync to set the expiry limit.
    /// </summary>
    private readonly IClock _clock;

    public StockQueries(IAppDbContext db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<PagedResult<StockRow>> OnHandPageAsync(
        Guid branchId,
        string? search,
        int page,
        int pageSize,
        CancellationToken ct = default)
    {
        // Pages are one-based, and zero or negative values become 1; page 3 with pageSize 20 skips
        // 40 rows.
        page = Math.Max(1, page);

        // Join balances to products so we can search/sort across the whole filtered set, not just
        // one page. Sorting by product name then batch keeps the ordering stable between pages -
        // OrderByDescending on a non-unique key (on-hand qty) could otherwise return the same row
        // on two pages and silently skip another.
        var query = _db.StockBalances.AsNoTracking()
            .Where(b => b.BranchId == branchId)
            .Join(
                _db.Products.AsNoTracking(),
                b => b.ProductId,
                p => p.Id,
                (b, p) => new { b, p });

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The name matches the term anywhere, but the SKU matches only as a prefix: term "ab"
            // matches SKU "AB12" but not "XAB".
            query = query.Where(x =>
                EF.Functions.Like(x.p.Name.ToLower(), "%" + term.ToLower() + "%") ||
                EF.Functions.Like(x.p.Sku, term + "%"));
        }

        // Counted before ordering and paging, so the total covers the whole filtered set, not just
        // the returned page.
        var total = await query.CountAsync(ct);

        var pageRows = await query
            .OrderBy(x => x.p.Name)
            .ThenBy(x => x.b.BatchId)
            .ThenBy(x => x.p.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // Single batched lookup for the batches on this page - built in memory to match what we
        // return, but still O(1) round trip.
        var batchIds = pageRows
            .Where(x => x.b.BatchId != Guid.Empty)
            .Select(x => x.b.BatchId)
            .Distinct()
            .ToList();

        var batches = await _db.Batches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, ct);

        var rows = pageRows.Select(x =>
        {
            // An empty or unknown batch id leaves batch null, so the batch number and expiry are
            // null and the cost falls back to the product's.
            batches.TryGetValue(x.b.BatchId, out var batch);
            var product = x.p;
            // The value uses the batch cost when it is above zero and the product cost otherwise:
            // 5 on hand at a batch cost of 2.50 gives 12.50, and at a batch cost of 0 with a
            // product cost of 3 it gives 15.
            return new StockRow(
                product.Id,
                product.Sku,
                product.Name,
                batch?.BatchNo,
                batch?.ExpiryDate,
                x.b.OnHand,
                product.ReorderLevel,
                Domain.Common.Money.Round(x.b.OnHand * ((batch?.CostPrice) > 0 ? batch!.CostPrice : product.CostPrice)));
        }).ToList();

        return new PagedResult<StockRow>(rows, page, pageSize, total);
    }

    public async Task<IReadOnlyList<StockRow>> OnHandAsync(Guid branchId, string? search, CancellationToken ct = default)
    {
        // Every balance for the branch is loaded; the search narrows only the products.
        var balances = await _db.StockBalances.AsNoTracking()
            .Where(b => b.BranchId == branchId)
            .ToListAsync(ct);

        var productIds = balances.Select(b => b.ProductId).Distinct().ToList();
        var productsQuery = _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id));
        
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            productsQuery = productsQuery.Where(p => EF.Functions.Like(p.Name.ToLower(), "%" + term.ToLower() + "%") || EF.Functions.Like(p.Sku, term + "%"));
        }
        var products = await productsQuery.ToDictionaryAsync(p => p.Id, ct);

        var batchIds = balances.Where(b => b.BatchId != Guid.Empty).Select(b => b.BatchId).Distinct().ToList();
        var batches = await _db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);

        // Dropping balances whose product was not returned is how the search takes effect here;
        // within a name, rows with a null expiry sort first.
        return balances.Where(b => products.ContainsKey(b.ProductId))
            .Select(b =>
            {
                var p = products[b.ProductId];
                batches.TryGetValue(b.BatchId, out var batch);
                return new StockRow(p.Id, p.Sku, p.Name, batch?.BatchNo, batch?.ExpiryDate, b.OnHand,
                    p.ReorderLevel, Domain.Common.Money.Round(b.OnHand * (batch?.CostPrice > 0 ? batch.CostPrice : p.CostPrice)));
            })
            .OrderBy(r => r.Name).ThenBy(r => r.Expiry).ToList();
    }

    public async Task<IReadOnlyList<StockRow>> ExpiringAsync(Guid? branchId, int withinDays, CancellationToken ct = default)
    {
        // The limit is inclusive and has no lower bound. With withinDays 30, batches already
        // expired and batches expiring up to 30 days from today are both included.
        var limit = _clock.Today.AddDays(withinDays);
        // Find batches expiring soon
        var batches = await _db.Batches.AsNoTracking()
            .Where(b => b.ExpiryDate != null && b.ExpiryDate <= limit)
            .ToDictionaryAsync(b => b.Id, ct);

        var ids = batches.Keys.ToList();
        var s = _db.StockBalances.AsNoTracking().Where(b => ids.Contains(b.BatchId));
        // A null branchId keeps balances from every branch.
        if (branchId is { } bid) s = s.Where(b => b.BranchId == bid);
        // Only positive quantities survive, and this filter runs in memory after loading.
        var balances = (await s.ToListAsync(ct)).Where(b => b.OnHand > 0).ToList();

        var pids = balances.Select(b => b.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => pids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        return balances.Where(b => products.ContainsKey(b.ProductId))
            .Select(b
            =>
            {
                var p = products[b.ProductId];
                // Each balance was selected by a key of this dictionary, so the lookup finds its
                // batch; the value uses the batch cost alone.
                var batch = batches[b.BatchId];
                return new StockRow(p.Id, p.Sku, p.Name, batch.BatchNo, batch.ExpiryDate, b.OnHand, p.ReorderLevel,
                    Domain.Common.Money.Round(b.OnHand * batch.CostPrice));
            })
            .OrderBy(r => r.Expiry).ToList();
    }
}
