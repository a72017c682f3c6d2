/*
 * Builds a map of special prices, by product, for one customer at one branch. The map is empty
 * when there is no customer, no products, no Loyalty feature on the tenant, or no matching
 * customer. An active group decides the result alone: its own fixed prices are used first, then a
 * positive percentage discounts the branch or list price of any product still without a price.
 * Without an active group, trade customers get prices labelled trade. Products without a special
 * price are left out of the map.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>Resolves selling prices for a customer</summary>
public sealed class CustomerPricingService
{
    private readonly IAppDbContext _db;

    public CustomerPricingService(IAppDbContext db) => _db = db;

    /// <summary>Price per product for the customer at a branch</summary>
    public async Task<Dictionary<Guid, decimal>> ResolveAsync(
        Guid? customerId, IReadOnlyCollection<Guid> productIds, Guid branchId,
        Tenant tenant, CancellationToken ct = default)
    {
        var result = new Dictionary<Guid, decimal>();
        if (customerId is not { } cid || productIds.Count == 0 || !tenant.Has(FeatureFlags.Loyalty))
            return result;

        var customer = await _db.Customers.AsNoTracking()
            .Where(c => c.Id == cid)
            .Select(c => new { c.Kind, c.GroupId })
            .FirstOrDefaultAsync(ct);
        if (customer is null) return result;

        var ids = productIds.Distinct().ToList();

        // An active group always returns from inside this block, so its members never reach trade
        // pricing; a missing or inactive group falls through to the trade check.
        if (customer.GroupId is { } gid)
        {
            var grp = await _db.CustomerGroups.AsNoTracking()
                .FirstOrDefaultAsync(g => g.Id == gid && g.IsActive, ct);
            if (grp is not null)
            {
                // Mode None gives no special prices at all, even to a trade customer.
                if (grp.Mode == GroupPricing.None) return result;
                Dictionary<Guid, decimal> fixedPrices;
                if (grp.Mode == GroupPricing.UsePrices)
                {
                    fixedPrices = await _db.GroupPrices.AsNoTracking()
                        .Where(x => x.GroupId == gid && ids.Contains(x.ProductId))
                        .ToDictionaryAsync(x => x.ProductId, x => Money.Round(x.Price), ct);
                }
                else
                {
                    // Modes other than None and UsePrices rely only on Percent below.
                    fixedPrices = new Dictionary<Guid, decimal>();
                }
                foreach (var (p, v) in fixedPrices) result[p] = v;

                if (grp.Percent > 0)
                {
                    // percentage off the base selling price for products without a group price
                    var missing = ids.Where(i => !result.ContainsKey(i)).ToList();
                    if (missing.Count > 0)
                    {
                        var basePrices = await ListPricesAsync(missing, branchId, ct);
                        // For example, a base price of 20.00 with Percent 15 gives 20.00 * 85 /
                        // 100 = 17.00 before rounding.
                        foreach (var (p, v) in basePrices) result[p] = Money.Round(v * (100 - grp.Percent) / 100);
                    }
                }
                return result;
            }
        }

        if (customer.Kind == CustomerKind.Trade)
        {
            var tradePrices = await _db.ProductPrices.AsNoTracking()
                .Where(x => ids.Contains(x.ProductId) && x.IsActive &&
                            (x.BranchId == null || x.BranchId == branchId) &&
                            x.Label.ToLower() == "trade")
                .OrderByDescending(x => x.BranchId == null)
                .ToListAsync(ct);
            foreach (var tp in tradePrices) result[tp.ProductId] = Money.Round(tp.Price);
        }

        return result;
    }

    /// <summary>
    /// Starts from each product's selling price and replaces it with this branch's price where one
    /// exists; ids with no product row are absent.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> ListPricesAsync(List<Guid> ids, Guid branchId, CancellationToken ct)
    {
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.SellingPrice, ct);
        foreach (var b in await _db.BranchPrices.AsNoTracking()
                     .Where(b => b.BranchId == branchId && ids.Contains(b.ProductId))
                     .ToListAsync(ct))
            products[b.ProductId] = b.Price;
        return products;
    }
}
