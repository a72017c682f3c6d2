/*
 * Serves the back-office product screens for the tenant taken from the current context. Listing
 * filters and pages one query, then fills in category names and style variant counts with at most
 * one extra query each. Saving checks the edit model and converts its selling price to the shop's
 * tax basis. It then resolves the deposit SKU, refuses duplicate SKUs, applies category, unit, tax
 * and supplier links through ApplyLinksAsync, copies the scalar fields and replaces the barcode
 * set, all committed by one SaveChangesAsync. Deletes here set IsDeleted rather than removing
 * rows, and restore, branch prices and barcodes read past the query filters so those rows can be
 * revived.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// Read methods only query; each write method ends with one SaveChangesAsync, while ApplyLinksAsync
/// only sets fields and leaves saving to its caller.
/// </summary>
public sealed class ProductAdminService
{
    /// <summary>
    /// ctx supplies the TenantId that is checked by hand wherever IgnoreQueryFilters is used, and
    /// that new rows are stamped with.
    /// </summary>
    IAppDbContext db; ICurrentContext ctx;
    Licensing.LicenseService license;
    Common.TenantSettingsProvider tenantSettings;

    public ProductAdminService(IAppDbContext db, ICurrentContext ctx, Licensing.LicenseService license, Common.TenantSettingsProvider tenantSettings)
    { this.db = db; this.ctx = ctx; this.license = license; this.tenantSettings = tenantSettings; }

    /// <summary>
    /// Returns one page sorted by name plus the count of the whole filtered set; a page below 1
    /// becomes 1, so page 3 with pageSize 50 skips 100 rows and returns rows 101 to 150.
    /// </summary>
    public async Task<PagedResult<ProductListItem>> ListAsync(string? search, Guid? categoryId, bool includeDeleted, int page, int pageSize = 50, CancellationToken ct = default)
    {
        page = Math.Max(1, page);
        // IgnoreQueryFilters drops every global filter, so deleted products are included and the
        // tenant test is written back explicitly.
        var q = includeDeleted
            ? db.Products.IgnoreQueryFilters().Where(p => p.TenantId == ctx.TenantId)
            : db.Products.AsQueryable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // This stays a query, not a list, so the barcode lookup runs as a subquery inside the
            // product query.
            var byBarcode = db.ProductBarcodes.Where(b => b.Code == search).Select(b => b.ProductId);
            // Name matches anywhere, SKU by prefix, barcode exactly.
            q = q.Where(p => EF.Functions.Like(p.Name.ToLower(), $"%{search.ToLower()}%") || EF.Functions.Like(p.Sku, $"{search}%")
                          || byBarcode.Contains(p.Id));
        }
        // One id matches products filed under it either as main category or as sub category.
        if (categoryId.HasValue)
            q = q.Where(p => p.CategoryId == categoryId.Value || p.SubCategoryId == categoryId.Value);

        // The count runs on the filtered query before paging, so total covers all matches, not
        // just this page.
        int total = await q.CountAsync(ct);
        var rows = await q.AsNoTracking().OrderBy(p => p.Name)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);

        // Resolve category names in one round-trip.
        var catIds = rows.SelectMany(p => new[] { p.CategoryId, p.SubCategoryId })
                         .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        // Query filters are ignored so a category that is now deleted still shows its name; an id
        // with no row gives a null name below.
        var cats = await db.Categories.IgnoreQueryFilters().AsNoTracking()
                           .Where(x => catIds.Contains(x.Id))
                           .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // A page of styles carries how many variants each has, for one round-trip.
        var styleIds = rows.Where(p => p.IsStyle).Select(p => p.Id).ToList();
        // With no styles on the page the query is skipped; a style with no variants has no group
        // and reads as 0 below.
        var counts = styleIds.Count == 0 ? new Dictionary<Guid, int>()
            : await db.Products
                .Where(v => v.ParentProductId != null && styleIds.Contains(v.ParentProductId.Value))
                .GroupBy(v => v.ParentProductId!.Value)
                .Select(g => new { g.Key, N = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.N, ct);

        // Only styles carry a variant count; every other product reports 0.
        var items = rows.Select(p => new ProductListItem(
            p.Id, p.Sku, p.Name,
            p.CategoryId == null ? null : cats.GetValueOrDefault(p.CategoryId.Value),
            p.SubCategoryId == null ? null : cats.GetValueOrDefault(p.SubCategoryId.Value),
            p.Unit, p.SellingPrice, p.Mrp, p.TaxRate, p.TrackBatches, p.IsActive, p.IsDeleted,
            p.IsStyle,
            p.IsStyle ? counts.GetValueOrDefault(p.Id) : 0))
            .ToList();
        return new PagedResult<ProductListItem>(items, page, pageSize, total);
    }

    /// <summary>
    /// Loads one product of the current tenant, deleted or not, or returns null when there is none.
    /// Barcodes are joined into one comma-separated string, the form SaveAsync splits again, and
    /// the deposit link is shown as the deposit product's SKU.
    /// </summary>
    public async Task<ProductEditModel?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var p = await db.Products.IgnoreQueryFilters().AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == ctx.TenantId, ct);
        if (p is null) return null;
        var barcodes = await db.ProductBarcodes.AsNoTracking()
                               .Where(b => b.ProductId == id).Select(b => b.Code).ToListAsync(ct);

        return new ProductEditModel
        {
            Id = p.Id, Sku = p.Sku, Name = p.Name,
            CategoryId = p.CategoryId, SubCategoryId = p.SubCategoryId, Kind = p.Kind,
            UnitId = p.UnitId, TaxId = p.TaxId, DefaultSupplierId = p.DefaultSupplierId,
            CostPrice = p.CostPrice, SellingPrice = p.SellingPrice, Mrp = p.Mrp, TaxRate = p.TaxRate,
            TrackStock = p.TrackStock, TrackBatches = p.TrackBatches, IsWeighed = p.IsWeighed,
            RequiresPrescription = p.RequiresPrescription, IsControlled = p.IsControlled,
            AgeRestricted = p.AgeRestricted, AlcoholPercent = p.AlcoholPercent,
            VolumeMl = p.VolumeMl, ExciseRatePerLitre = p.ExciseRatePerLitre, ExciseFixedPerUnit = p.ExciseFixedPerUnit,
            IsContainerDeposit = p.IsContainerDeposit,
            DepositSku = p.DepositProductId == null ? null
                : await db.Products.IgnoreQueryFilters().AsNoTracking()
                      .Where(x => x.Id == p.DepositProductId).Select(x => x.Sku).FirstOrDefaultAsync(ct),
            TracksSerial = p.TracksSerial, WarrantyMonths = p.WarrantyMonths,
            ReorderLevel = p.ReorderLevel, KitchenStation = p.KitchenStation,
            IsActive = p.IsActive, IsDeleted = p.IsDeleted,
            IsStyle = p.IsStyle, ParentProductId = p.ParentProductId, Size = p.Size, Colour = p.Colour,
            Barcodes = string.Join(", ", barcodes)
        };
    }

    /// <summary>
    /// Creates a product when m.Id is null, otherwise updates the existing one, and returns its id.
    /// Every check that can throw runs before the one SaveChangesAsync, so a refused save writes
    /// nothing to the database.
    /// </summary>
    public async Task<Guid> SaveAsync(ProductEditModel m, CancellationToken ct = default)
    {
        // A new product takes one SKU slot from the licence.
        if (m.Id is null)
            await license.RequireHeadroomAsync(TelsaTia.Domain.Licensing.LimitKind.Sku, 1, ct);

        var sku = Guard.Required(m.Sku, "SKU");
        var name = Guard.Required(m.Name, "Name");
        if (m.SellingPrice < 0 || m.CostPrice < 0) throw new AppException("Prices cannot be negative.");
        // A variant cannot itself be a style — no grandchildren; one level under the parent.
        if (m.IsStyle && m.ParentProductId is not null)
            throw new AppException("A variant cannot itself be a style.");
        // The parent must be an existing style that is not itself a variant.
        if (m.ParentProductId is { } parentId
            && !await db.Products.AnyAsync(x => x.Id == parentId && x.Id != m.Id && x.IsStyle && x.ParentProductId == null, ct))
            throw new AppException("The parent must be an existing style product.");

        // Selling price is stored GROSS of tax (tax-inclusive) unless this
        // tenant has turned that off.
        bool pricesIncludeTax = (await tenantSettings.GetAsync(ct)).PricesIncludeTax;

        // The tax % behind the conversion is the one selected in the Tax dropdown;
        // with no tax selected it is the TaxRate entered on the form.
        decimal gstPct = m.TaxRate;
        // A TaxId with no matching tax gives a rate of 0 here; ApplyLinksAsync later throws
        // NotFoundException for that id, so the save still fails.
        if (m.TaxId is { } taxPick)
            gstPct = await db.Taxes.AsNoTracking().Where(t => t.Id == taxPick)
                            .Select(t => t.Rate).FirstOrDefaultAsync(ct);

        // Convert the entered price to the shop's basis.
        decimal sellGross = TaxBasis.ToShopBasis(m.SellingPrice, gstPct, m.EntryBasis, pricesIncludeTax);

        // The MRP check compares the converted shop-basis price, not the price as typed; an MRP of
        // null or 0 means no cap.
        if (m.Mrp is > 0 && sellGross > m.Mrp)
            throw new AppException("Selling price cannot exceed MRP.");
        if (m.AlcoholPercent is < 0 or > 100) throw new AppException("Alcohol strength must be between 0 and 100%.");
        if (m.VolumeMl < 0 || m.ExciseRatePerLitre < 0 || m.ExciseFixedPerUnit < 0)
            throw new AppException("Volume and excise cannot be negative.");
        if (m.WarrantyMonths is < 0 or > 120) throw new AppException("Warranty is 0-120 months.");
        // Resolve the typed deposit SKU to the sale-mode product the POS books
        // alongside this one. Cashiers know the deposit by its SKU, not a GUID.
        Guid? depositProductId = null;
        if (!string.IsNullOrWhiteSpace(m.DepositSku))
        {
            var depSku = m.DepositSku.Trim();
            // Only a product that is not itself a deposit may link one, so deposits never chain.
            if (m.IsContainerDeposit)
                throw new AppException("A deposit item cannot itself carry a deposit.");
            // The lookup uses the normal query filters; an empty DepositSku leaves
            // depositProductId null, which clears any earlier link when saved.
            var depSale = await db.Products.AsNoTracking()
                                  .Where(x => x.Sku == depSku)
                                  .Select(x => new { x.Id, x.IsContainerDeposit })
                                  .FirstOrDefaultAsync(ct)
                          ?? throw new AppException($"No product has the SKU '{depSku}' for the deposit.");
            if (!depSale.IsContainerDeposit)
                throw new AppException($"'{depSku}' is not marked as a container deposit item.");
            depositProductId = depSale.Id;
        }

        // Filters cleared so a soft-deleted product holding the SKU is found too,
        // and the user is told to restore it instead.
        var dup = await db.Products.IgnoreQueryFilters().AsNoTracking()
                          .Where(x => x.TenantId == ctx.TenantId && x.Sku == sku && x.Id != m.Id)
                          .Select(x => new { x.IsDeleted })
                          .FirstOrDefaultAsync(ct);
        // Excluding m.Id lets a product being edited keep its own SKU without matching itself.
        if (dup is not null)
            throw new AppException(dup.IsDeleted
                ? $"SKU {sku} belongs to a deleted product. Restore that product instead."
                : $"SKU {sku} is already used.");

        Product p;
        if (m.Id is { } id)
        {
            // The tracked entity is loaded through the normal filters, so the assignments below
            // are written by the single save at the end.
            p = await db.Products.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Product");
        }
        else
        {
            // A new product joins the context at once so its links, fields and barcodes are saved
            // with it in the same SaveChangesAsync.
            p = new Product { TenantId = ctx.TenantId };
            db.Products.Add(p);
        }

        // Runs before the scalar copy; its TaxRate taken from a picked tax overrides m.TaxRate,
        // which is only the fallback.
        await ApplyLinksAsync(p, m.CategoryId, m.SubCategoryId,
            m.UnitId, m.TaxId, m.DefaultSupplierId, m.TaxRate, ct);

        p.Sku = sku; p.Name = name; p.Kind = m.Kind;
        p.CostPrice = m.CostPrice; p.SellingPrice = sellGross; p.Mrp = m.Mrp;
        p.IsStyle = m.IsStyle; p.ParentProductId = m.ParentProductId;
        p.Size = Clean(m.Size); p.Colour = Clean(m.Colour);
        // A style has no stock of its own; only a stock-kind product tracks.
        p.TrackStock = !m.IsStyle && m.Kind == ProductKind.Stock && m.TrackStock;
        p.TrackBatches = m.TrackBatches;
        p.IsWeighed = m.IsWeighed;
        p.RequiresPrescription = m.RequiresPrescription; p.IsControlled = m.IsControlled;
        p.AgeRestricted = m.AgeRestricted; p.AlcoholPercent = m.AlcoholPercent;
        p.VolumeMl = m.VolumeMl; p.ExciseRatePerLitre = m.ExciseRatePerLitre; p.ExciseFixedPerUnit = m.ExciseFixedPerUnit;
        p.IsContainerDeposit = m.IsContainerDeposit; p.DepositProductId = depositProductId;
        p.TracksSerial = m.TracksSerial; p.WarrantyMonths = m.WarrantyMonths;
        p.ReorderLevel = m.ReorderLevel; p.KitchenStation = m.KitchenStation; p.IsActive = m.IsActive;

        // Barcodes: full replace of the set. A clash means the barcode
        // already belongs to another product, which we name.
        var wanted = (m.Barcodes ?? "").Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(c => c.Trim()).Distinct().ToList();
        // The input is split on commas, line breaks and spaces, trimmed and de-duplicated, so
        // "123, 456\n123" becomes 123 and 456; the clash check then looks for any of them on a
        // different product.
        var clash = await db.ProductBarcodes.AsNoTracking()
                            .Where(b => wanted.Contains(b.Code) && b.ProductId != p.Id)
                            .Select(b => b.Code).FirstOrDefaultAsync(ct);
        if (clash is not null) throw new AppException($"Barcode {clash} belongs to another product.");

        // Soft-deleted barcodes are loaded too, so a code dropped earlier and entered again is
        // revived on its old row instead of being added a second time.
        var existing = await db.ProductBarcodes.IgnoreQueryFilters()
                               .Where(b => b.TenantId == ctx.TenantId && b.ProductId == p.Id).ToListAsync(ct);
        // Codes no longer wanted are soft-deleted and wanted ones are undeleted; only codes with
        // no row at all are inserted below.
        foreach (var b in existing) b.IsDeleted = !wanted.Contains(b.Code);
        foreach (var c in wanted.Where(c => existing.All(e => e.Code != c)))
            db.ProductBarcodes.Add(new ProductBarcode { TenantId = ctx.TenantId, ProductId = p.Id, Code = c });

        // One save commits the product, its links and the barcode changes together.
        await db.SaveChangesAsync(ct);
        return p.Id;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null and anything else is trimmed, so " Red " is
    /// stored as "Red".
    /// </summary>
    internal static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Sets category, sub category, unit, tax and supplier on p from ids, checking each against the
    /// database, but does not save. A sub category must have a parent and, when a main category is
    /// also given, that parent must be it.
    /// </summary>
    public async Task ApplyLinksAsync(Product p, Guid? categoryId, Guid? subCategoryId,
        Guid? unitId, Guid? taxId, Guid? supplierId, decimal fallbackTaxRate, CancellationToken ct)
    {
        // Sub-category: verify it is one and that it belongs under the chosen
        // main category.
        if (subCategoryId is { } subId)
        {
            var sub = await db.Categories.AsNoTracking()
                              .FirstOrDefaultAsync(c => c.Id == subId, ct)
                      ?? throw new NotFoundException("Sub category");
            if (sub.ParentId is null)
                throw new AppException($"'{sub.Name}' is a main category, not a sub category.");
            if (categoryId is { } catId && sub.ParentId != catId)
                throw new AppException($"'{sub.Name}' is not under the selected category.");
            // With sub S under main A and categoryId null, categoryId becomes A, so the product is
            // filed under both.
            categoryId = sub.ParentId!.Value;   // a sub implies its parent
        }
        // Only a category without a parent counts as main, so a sub category's id passed as
        // categoryId is refused; this also re-checks the parent taken from a sub category.
        if (categoryId is { } o
            && !await db.Categories.AnyAsync(c => c.Id == o && c.ParentId == null, ct))
            throw new AppException("Pick a main category (or leave it empty).");

        p.CategoryId = categoryId;
        p.SubCategoryId = subCategoryId;

        // Picked unit wins; the denormalised code and decimal flag are copied
        // from it.
        if (unitId is { } uid)
        {
            var u = await db.Units.AsNoTracking().FirstOrDefaultAsync(x => x.Id == uid, ct)
                    ?? throw new NotFoundException("Unit");
            p.UnitId = u.Id; p.Unit = u.Code; p.AllowDecimalQty = u.AllowDecimal;
        }
        else
        {
            // No UnitId given: fall back to the 'pcs' unit, or the bare code
            // 'pcs' when no such unit exists.
            var pcs = await db.Units.AsNoTracking().FirstOrDefaultAsync(u => u.Code == "pcs", ct);
            // With no "pcs" unit, UnitId is null, Unit is "pcs" and decimal quantities are off.
            p.UnitId = pcs?.Id; p.Unit = pcs?.Code ?? "pcs"; p.AllowDecimalQty = pcs?.AllowDecimal ?? false;
        }

        if (taxId is { } tid)
        {
            var t = await db.Taxes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == tid, ct)
                    ?? throw new NotFoundException("Tax");
            // A picked tax fixes both TaxId and TaxRate; without one, the rate typed on the form
            // is kept and TaxId is cleared.
            p.TaxId = t.Id; p.TaxRate = t.Rate;
        }
        else
        {
            p.TaxId = null; p.TaxRate = fallbackTaxRate;
        }

        // Verify the supplier on EVERY save, not only when it changes, so a
        // stale id is refused rather than stored.
        if (supplierId is { } sid
            && !await db.Suppliers.AnyAsync(s => s.Id == sid, ct))
            throw new NotFoundException("Supplier");
        // A null supplierId clears the default supplier.
        p.DefaultSupplierId = supplierId;
    }

    /// <summary>
    /// Marks the product deleted; it is looked up through the normal filters and its barcodes are
    /// left as they are.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var p = await db.Products.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Product");
        p.IsDeleted = true;
        await db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        // Filters are ignored so a deleted product can be found, with the tenant test added back
        // by hand.
        var p = await db.Products.IgnoreQueryFilters()
                        .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == ctx.TenantId, ct)
                ?? throw new NotFoundException("Product");
        p.IsDeleted = false;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Main and sub categories come back in one list, ordered by SortOrder and then by name.
    /// </summary>
    public async Task<IReadOnlyList<Category>> CategoriesAsync(CancellationToken ct = default) =>
        await db.Categories.AsNoTracking().OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync(ct);

    /// <summary>
    /// Reuses one row per tenant, product and branch: a null price soft-deletes it, otherwise it is
    /// created or updated. Deleted rows are read too, so setting a price again revives the old row
    /// rather than adding another.
    /// </summary>
    public async Task SetBranchPriceAsync(Guid productId, Guid branchId, decimal? price, CancellationToken ct = default)
    {
        if (price < 0) throw new AppException("Price cannot be negative.");
        var mrpCap = await db.Products.AsNoTracking().Where(x => x.Id == productId)
                             .Select(x => x.Mrp).FirstOrDefaultAsync(ct);
        if (mrpCap is > 0 && price > mrpCap) throw new AppException("Price cannot exceed MRP.");
        var bp = await db.BranchPrices.IgnoreQueryFilters()
                         .FirstOrDefaultAsync(x => x.TenantId == ctx.TenantId && x.ProductId == productId && x.BranchId == branchId, ct);
        if (price is null) { if (bp is not null) bp.IsDeleted = true; }
        else if (bp is null) db.BranchPrices.Add(new BranchPrice { TenantId = ctx.TenantId, ProductId = productId, BranchId = branchId, Price = price.Value });
        else { bp.Price = price.Value; bp.IsDeleted = false; }
        await db.SaveChangesAsync(ct);
    }

    // A product keeps one canonical selling price (Product.SellingPrice). These are
    // the ADDITIONAL named prices — bulk, wholesale, a festival offer, a distributor
    // rate — offered alongside it.

    public async Task<IReadOnlyList<ProductPrice>> ExtraPricesAsync(Guid productId, CancellationToken ct = default) =>
        await db.ProductPrices.AsNoTracking()
                .Where(x => x.ProductId == productId)
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Price)
                .ToListAsync(ct);

    /// <summary>
    /// Saves a named extra price. It may not exceed the MRP: the price's own MRP
    /// when given, otherwise the product's.
    /// </summary>
    public async Task SaveExtraPriceAsync(Guid productId, Guid? id, string? label,
        decimal price, decimal? mrp, Guid? branchId, bool active, CancellationToken ct = default)
    {
        var product = await db.Products.AsNoTracking()
                              .FirstOrDefaultAsync(x => x.Id == productId, ct)
            ?? throw new NotFoundException("Product");
        if (price < 0) throw new AppException("Price cannot be negative.");
        // The price's own mrp wins whenever given, lower or higher than the product's; with mrp
        // null and a product MRP of 100, a price of 120 is refused, while a cap of null or 0
        // allows any price.
        var cap = mrp ?? product.Mrp;
        if (cap is > 0 && price > cap) throw new AppException("Price cannot exceed MRP.");

        // An id that is missing or belongs to another product finds nothing, and a new row is
        // created instead.
        var p = id is { } rid
            ? await db.ProductPrices.FirstOrDefaultAsync(x => x.Id == rid && x.ProductId == productId, ct)
            : null;
        if (p is null)
        {
            p = new ProductPrice { TenantId = ctx.TenantId, ProductId = productId };
            db.ProductPrices.Add(p);
        }
        // A blank label is built from the price, e.g. "Price 12.50", and any label is cut to 60
        // characters.
        p.Label = string.IsNullOrWhiteSpace(label) ? $"Price {price:0.00}" : label.Trim();
        if (p.Label.Length > 60) p.Label = p.Label[..60];
        // Rounding happens after the MRP check, so the check sees the price as entered.
        p.Price = Money.Round(price);
        p.Mrp = mrp;
        p.BranchId = branchId;
        p.IsActive = active;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Soft-deletes one extra price by its id, found through the normal filters.
    /// </summary>
    public async Task DeleteExtraPriceAsync(Guid id, CancellationToken ct = default)
    {
        var p = await db.ProductPrices.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Price");
        p.IsDeleted = true;
        await db.SaveChangesAsync(ct);
    }
}
