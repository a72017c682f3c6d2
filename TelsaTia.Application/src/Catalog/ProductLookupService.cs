/*
 * Answers point-of-sale product queries against the catalog through the injected database context.
 * SearchAsync builds a filtered query of active, non-style products, orders it by name or by
 * recent sale counts, and reads one extra row to detect a further page. ByBarcodeAsync resolves a
 * scanned code through printed barcodes, then SKU, then scale stickers. Both hand their product
 * entities to ToDtosAsync, which loads branch prices, stock balances, batches and alternate prices
 * for the whole set at once, and calls itself one time, without deposit expansion, for linked
 * deposit items. CategoriesAsync is a separate ordered read of active categories.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Catalog;

public sealed class ProductLookupService
{
    private readonly IAppDbContext _db;
    private readonly TenantSettingsProvider _settings;
    private readonly IClock _clock;
    private readonly ScaleBarcodeDecoder _scaleBarcodes;

    public ProductLookupService(IAppDbContext db, TenantSettingsProvider settings, IClock clock, ScaleBarcodeDecoder scaleBarcodes)
    {
        _db = db;
        _settings = settings;
        _clock = clock;
        _scaleBarcodes = scaleBarcodes;
    }

    /// <summary>
    /// Search. When <paramref name="branchId"/> is given, each row carries that branch's price (if overridden) and on-hand.
    /// </summary>
    public async Task<ProductPageDto> SearchAsync(ProductSearchRequest r, Guid? branchId, CancellationToken ct = default)
    {
        // Out-of-range requests are coerced rather than rejected: a PageSize of 0 becomes 1 and
        // 500 becomes 200, and a Page of 0 or less becomes 1.
        var pageSize = Math.Clamp(r.PageSize, 1, 200);
        var page = Math.Max(1, r.Page);

        var q = _db.Products.AsNoTracking().Where(p => p.IsActive && !p.IsStyle);
        if (!string.IsNullOrWhiteSpace(r.Q))
        {
            var term = r.Q.Trim(); // SKU / barcode (exact) → name
            // This stays an unexecuted query, so the barcode match is composed into the product
            // query below instead of running on its own.
            var byBarcode = _db.ProductBarcodes.Where(b => b.Code == term).Select(b => b.ProductId);
            // A row matches on an exact barcode, an exact SKU, the term anywhere in the name (in any
            // case, as SQLite and PostgreSQL alike), or a SKU that starts with the term.
            q = q.Where(p => byBarcode.Contains(p.Id) || p.Sku == term || EF.Functions.Like(p.Name.ToLower(), $"%{term.ToLower()}%") || EF.Functions.Like(p.Sku, $"{term}%"));
        }
        // A sub-category filter takes precedence over a category; a category id also matches
        // products whose sub-category equals it.
        if (r.SubCategoryId is { } sub) q = q.Where(p => p.SubCategoryId == sub);
        else if (r.CategoryId is { } cat) q = q.Where(p => p.CategoryId == cat || p.SubCategoryId == cat);

        // Stock-level filters (low stock / in stock).
        var balances = _db.StockBalances.AsQueryable();
        // Without a branch, the stock conditions consider balances from every branch, so LowStock
        // compares on-hand summed across branches with the reorder level.
        if (branchId is { } b) balances = balances.Where(x => x.BranchId == b);
        switch (r.Filter)
        {
            case ProductFilter.InStock:
                q = q.Where(p => !p.TrackStock || balances.Any(x => x.ProductId == p.Id && x.OnHand > 0));
                break;
            case ProductFilter.LowStock:
                // Only stock-tracked products with a positive reorder level qualify, and on-hand
                // equal to the level counts as below it.
                q = q.Where(p => p.TrackStock && p.ReorderLevel > 0 &&
                    balances.Where(x => x.ProductId == p.Id).Sum(x => x.OnHand) <= p.ReorderLevel);
                break;
        }

        // Frequently sold: rank the result set by sale-line counts over the last 30 days,
        // most sold first, before paging.
        if (r.Filter == ProductFilter.Top)
        {
            var since = _clock.UtcNow.AddDays(-30);
            // Only sales of kind Sale inside the 30-day window count; with a branch, only that
            // branch's sales.
            var lines = _db.Sales.Where(s => s.Kind == SaleKind.Sale && s.OccurredAtUtc >= since);
            if (branchId is { } sb) lines = lines.Where(s => s.BranchId == sb);
            // Hits counts sale lines, not units or distinct sales, so a product on three lines of
            // one sale scores 3.
            var rank = _db.SaleLines.Join(lines, l => l.SaleId, s => s.Id, (l, s) => l)
                .GroupBy(l => l.ProductId)
                .Select(g => new { ProductId = g.Key, Hits = g.Count() });

            // The inner join drops products with no qualifying sale lines, so this ordering holds
            // only products sold in the window.
            var ranked = q.Join(rank, p => p.Id, rk => rk.ProductId,
                    (p, rk) => new { p, rk.Hits })
                .OrderByDescending(x => x.Hits)     // most sold first
                .ThenBy(x => x.p.Name)              // deterministic tie-break
                .Select(x => x.p);

            // With page 2 and pageSize 20 this skips 20 rows and takes 21; getting a 21st row
            // means another page exists.
            var slice = await ranked.Skip((page - 1) * pageSize).Take(pageSize + 1).ToListAsync(ct);
            // On any later page an empty slice is returned as it is, with no fallback.
            if (slice.Count == 0 && page == 1)
                // Neutral page-1 fallback when there is no movement at all: the ranked join is
                // empty, so show products in directory (A→Z) order instead.
                slice = await q.OrderBy(p => p.Name).Take(pageSize + 1).ToListAsync(ct);

            var more = slice.Count > pageSize;
            // Dropping the extra probe row keeps the returned page at pageSize items.
            if (more) slice.RemoveAt(slice.Count - 1);
            return new ProductPageDto(await ToDtosAsync(slice, branchId, null, ct), page, more);
        }

        q = q.OrderBy(p => p.Name);

        // Fetch one extra row to know whether another page exists without a COUNT.
        var slice2 = await q.Skip((page - 1) * pageSize).Take(pageSize + 1).ToListAsync(ct);
        var hasMore = slice2.Count > pageSize;
        if (hasMore) slice2.RemoveAt(slice2.Count - 1);
        return new ProductPageDto(await ToDtosAsync(slice2, branchId, null, ct), page, hasMore);
    }

    /// <summary>Scan/enter a barcode or SKU. Returns null when unknown.</summary>
    public async Task<ProductLookupDto?> ByBarcodeAsync(string code, Guid? branchId, CancellationToken ct = default)
    {
        // Surrounding whitespace is removed so it cannot prevent the exact matches below.
        code = code.Trim();

        // An exact printed barcode carries the case/pack quantity it stands for: a hit
        // defaults the scanned qty to it.
        var barcode = await _db.ProductBarcodes.AsNoTracking().FirstOrDefaultAsync(b => b.Code == code, ct);
        Product? product = null;
        decimal? qty = null;
        if (barcode is not null)
        {
            product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == barcode.ProductId && p.IsActive && !p.IsStyle, ct);
            // A pack quantity of 1 leaves qty null, so only multi-unit barcodes, such as a PackQty
            // of 6, send a quantity back.
            if (barcode.PackQty != 1m) qty = barcode.PackQty;
        }
        // Reached when no barcode matched or its product is inactive or a style; the code is then
        // tried as an exact SKU.
        product ??= await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Sku == code && p.IsActive && !p.IsStyle, ct);

        // In-store scale sticker: when the code matches no item outright, try to read it as
        // one. A weight or quantity sticker carries its own qty; a price sticker derives it
        // from the selling price.
        if (product is null && await _settings.HasAsync(FeatureFlags.WeighedItems, ct))
        {
            // The decoded PLU is matched against SKU, again only for active, non-style products.
            var scanned = await _scaleBarcodes.TryDecodeAsync(code, ct);
            if (scanned is not null)
            {
                product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Sku == scanned.Plu && p.IsActive && !p.IsStyle, ct);
                if (product is not null)
                {
                    // For a price sticker, a value of 4.50 on an item selling at 3.00 gives 1.5
                    // through Money.Round to 3 places; a selling price of zero or less leaves qty
                    // null instead of dividing.
                    qty = scanned.ValueKind is ScaleBarcodeValueKind.Weight or ScaleBarcodeValueKind.Quantity
                        ? scanned.Value
                        : product.SellingPrice > 0 ? Money.Round(scanned.Value / product.SellingPrice, 3) : null;
                }
            }
        }

        // The list mapper is reused with a one-element list, and the derived quantity is passed so
        // it appears on the result.
        return product is null ? null : (await ToDtosAsync([product], branchId, qty, ct))[0];
    }

    public async Task<IReadOnlyList<CategoryDto>> CategoriesAsync(CancellationToken ct = default)
    {
        // Inactive categories are excluded whatever their parent, and equal SortOrder values fall
        // back to name order.
        return await _db.Categories.AsNoTracking()
            .Where(c => c.IsActive).OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new CategoryDto(c.Id, c.Name, c.ParentId, c.SortOrder))
            .ToListAsync(ct);
    }

    /// <param name="withDeposits">Expand deposit links to the referenced item (one level).</param>
    private async Task<IReadOnlyList<ProductLookupDto>> ToDtosAsync(
        IReadOnlyList<Product> products, Guid? branchId, decimal? scannedQty, CancellationToken ct,
        bool withDeposits = true)
    {
        // Expand each linked deposit item once (one level — its own link is not followed)
        // and pair each product with its deposit.
        var depositOf = new Dictionary<Guid, ProductLookupDto>();
        // The recursive call passes withDeposits false, which stops expansion after one level, so
        // a deposit item that links to itself cannot recurse.
        if (withDeposits)
        {
            var depIds = products.Where(p => p.DepositProductId is not null)
                .Select(p => p.DepositProductId!.Value).Distinct().ToList();
            if (depIds.Count > 0)
            {
                // An inactive deposit item is not loaded, so products linking to it get no deposit
                // on their result.
                var deposits = await _db.Products.AsNoTracking()
                    .Where(p => depIds.Contains(p.Id) && p.IsActive).ToListAsync(ct);
                foreach (var d in await ToDtosAsync(deposits, branchId, null, ct, withDeposits: false))
                    depositOf[d.Id] = d;
            }
        }

        var ids = products.Select(p => p.Id).ToList();
        var prices = _db.BranchPrices.AsNoTracking().Where(bp => ids.Contains(bp.ProductId));
        var balancesQ = _db.StockBalances.AsNoTracking().Where(b => ids.Contains(b.ProductId));
        if (branchId is { } b) { prices = prices.Where(bp => bp.BranchId == b); balancesQ = balancesQ.Where(x => x.BranchId == b); }
        // Without a branch no override is loaded, so every product shows its catalog SellingPrice,
        // while on-hand sums balances from all branches.
        var branchPrices = branchId is null ? new List<BranchPrice>() : await prices.ToListAsync(ct);
        var balances = await balancesQ.ToListAsync(ct);

        // Batches of the products that track them; empty when none do.
        var batchProductIds = products.Where(p => p.TrackBatches).Select(p => p.Id).ToList();
        var batches = batchProductIds.Count == 0
            ? new List<Batch>()
            : await _db.Batches.AsNoTracking()
                .Where(b => batchProductIds.Contains(b.ProductId))
                .ToListAsync(ct);
        // One date is read from the clock so every batch is judged expired against the same day.
        var today = _clock.Today;

        // Alternate named prices: the set scoped to all branches or to this one.
        var extraPrices = (await _db.ProductPrices.AsNoTracking()
                .Where(x => ids.Contains(x.ProductId) && x.IsActive && (x.BranchId == null || x.BranchId == branchId))
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Price).ToListAsync(ct))
                .ToLookup(x => x.ProductId);

        return products.Select(p =>
        {
            // If several override rows exist for the product in this branch, the first one in the
            // loaded list wins.
            var shelfPrice = branchPrices.FirstOrDefault(x => x.ProductId == p.Id)?.Price ?? p.SellingPrice;
            var onHand = balances.Where(b => b.ProductId == p.Id).Sum(b => b.OnHand);
            // A batch's on-hand comes from balance rows whose BatchId matches, taken from balances
            // already limited to these products and the branch.
            var batchDtos = batches
                .Where(b => b.ProductId == p.Id)
                .Select(b => new BatchLookupDto(
                    b.Id, b.BatchNo, b.ExpiryDate,
                    balances.Where(x => x.BatchId == b.Id).Sum(x => x.OnHand),
                    b.Mrp, b.IsExpired(today), b.SellingPrice))
                .Where(b => b.OnHand > 0 || !b.Expired)   // hide sold-out & expired; sold-out unexpired stays pickable
                .OrderBy(b => (b.ExpiryDate ?? DateOnly.MaxValue)) // FEFO — nulls last
                .ToList();

            // Per-line alternate prices for the POS picker: standard, named alternates and
            // priced in-stock batches; offered only when the prices differ.
            var options = new List<PriceOptionDto>
            {
                new("Standard", shelfPrice, p.Mrp),
            };
            // ToLookup yields an empty sequence for a product with no alternates, so no key check
            // is needed. When branchId is null, only price rows with no branch match.
            options.AddRange(extraPrices[p.Id].Select(x => new PriceOptionDto(x.Label, x.Price, x.Mrp)));
            options.AddRange(batchDtos.Where(b => b.SellingPrice is not null && b.OnHand > 0 && !b.Expired)
                .Select(b => new PriceOptionDto("Batch " + b.BatchNo, b.SellingPrice!.Value, b.Mrp,
                    b.Id, b.BatchNo, b.OnHand, b.ExpiryDate)));
            // A standard price of 10 and one alternate at 10 give one distinct price, so options
            // stay null; an alternate at 9 would make them visible.
            var multi = options.Select(o => o.Price).Distinct().Count() > 1;

            // Arguments are positional and must follow the DTO constructor's order; the deposit is
            // null when the product has none or its deposit item was not loaded.
            return new ProductLookupDto(p.Id, p.Sku, p.Name, p.Unit, shelfPrice, p.Mrp, p.TaxRate, onHand,
                p.TrackBatches, p.RequiresPrescription, p.IsControlled, p.AgeRestricted, p.IsWeighed,
                p.KitchenStation, scannedQty, batchDtos, p.AllowDecimalQty, p.CostPrice, p.CategoryId,
                p.SubCategoryId, p.ReorderLevel, multi ? options : null,
                p.DepositProductId is { } dep && depositOf.TryGetValue(dep, out var d) ? d : null,
                p.IsContainerDeposit, p.TracksSerial, p.WarrantyMonths);
        }).ToList();
    }
}
