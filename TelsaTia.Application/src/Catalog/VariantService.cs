/*
 * Reads a style product with its child variants, their summed stock and one barcode each, and
 * builds child products from free-text size and colour lists. GenerateAsync runs ParseList on both
 * lists, crosses the results and skips live duplicates. It prices each new child through TaxBasis,
 * gives it a unique SKU from UniqueSku and checks licence headroom before one save. The other
 * methods edit a single child, reprice children by size and/or colour, or soft-delete one child.
 * All methods share the injected context, the current tenant from ctx and the tenant's
 * PricesIncludeTax flag, and the writing methods commit their staged changes with one
 * SaveChangesAsync.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// Generates size x colour variants under a style (one weave that comes in several sizes
/// and colours). Each variant is a normal sellable product — own SKU, own price, own
/// stock — so it scans, sells and stocks-take like anything else; POS and receiving see
/// a flat list.
/// </summary>
public sealed class VariantService(IAppDbContext db, ICurrentContext ctx, LicenseService license, TenantSettingsProvider tenantSettings)
{
    /// <summary>
    /// Caps size count times colour count for one GenerateAsync call, counting combinations that
    /// would be skipped as duplicates; for example, 15 sizes and 14 colours make 210 and are
    /// rejected.
    /// </summary>
    public const int MaxPerGeneration = 200;

    // ---- style editor -----------------------------------------------------

    public async Task<StyleView> GetAsync(Guid styleId, CancellationToken ct = default)
    {
        // A missing product or one that is not a style gives null despite the non-nullable return
        // type, so callers must test for it.
        var style = await db.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == styleId && p.IsStyle, ct);
        if (style is null) return null!;

        // Runs under the context's query filters, whereas GenerateAsync reads children with the
        // filters switched off.
        var kids = await db.Products.AsNoTracking()
            .Where(p => p.ParentProductId == styleId)
            .OrderBy(p => p.Colour).ThenBy(p => p.Size)
            .ToListAsync(ct);
        var ids = kids.Select(k => k.Id).ToList();
        // Adds up OnHand over every balance row of each child; children with no rows get 0 through
        // GetValueOrDefault below.
        var onHand = await db.StockBalances.AsNoTracking()
            .Where(b => ids.Contains(b.ProductId))
            .GroupBy(b => b.ProductId)
            .Select(g => new { g.Key, Qty = g.Sum(x => x.OnHand) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);
        // Fetches barcodes for all children in one query, sorted by code, so the FirstOrDefault
        // below shows the alphabetically first code of each variant.
        var codes = await db.ProductBarcodes.AsNoTracking()
            .Where(b => ids.Contains(b.ProductId))
            .OrderBy(b => b.Code)
            .ToListAsync(ct);

        var rows = kids.Select(k => new VariantRow(k.Id, k.Sku, k.Name, k.Size, k.Colour,
            k.SellingPrice, k.CostPrice,
            codes.FirstOrDefault(c => c.ProductId == k.Id)?.Code,
            k.IsActive, onHand.GetValueOrDefault(k.Id))).ToList();

        // The view carries the tenant's PricesIncludeTax flag alongside the style's prices and tax
        // rate.
        var tenant = await tenantSettings.GetAsync(ct);
        return new StyleView(style.Id, style.Sku, style.Name, style.SellingPrice, style.CostPrice, style.TaxRate,
            tenant.PricesIncludeTax, rows);
    }

    // ---- generation -------------------------------------------------------

    public static List<(string Name, decimal Markup)> ParseList(string? text)
    {
        // Splits on commas, semicolons and line breaks, and reads each entry as Name or
        // Name=markup; "S, M; XL=+2.5" gives (S,0), (M,0), (XL,2.5), and null text gives an empty
        // list.
        var list = new List<(string Name, decimal Markup)>();
        foreach (var raw in (text ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = raw.Trim();
            if (part.Length == 0) continue;
            decimal markup = 0;
            var eq = part.IndexOf('=');
            if (eq >= 0)
            {
                // Parsing uses invariant culture with a stripped leading plus, and
                // NumberStyles.Number also accepts a minus, so S=-1 is a valid negative markup.
                if (!decimal.TryParse(part[(eq + 1)..].Trim().TrimStart('+'),
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out markup))
                    throw new AppException($"'{part}' - after = put a number, e.g. XL=2.", 400);
                part = part[..eq].Trim();
            }
            // An entry such as "=5" leaves an empty name and is rejected.
            if (part.Length == 0) throw new AppException("A size or colour name is empty.", 400);
            if (part.Length > 40)   throw new AppException($"'{part}' is too long (40 characters).", 400);
            // Duplicates are compared case-insensitively and the first one wins, so "XL=2, xl=5"
            // keeps only XL with markup 2.
            if (!list.Any(r => string.Equals(r.Name, part, StringComparison.OrdinalIgnoreCase)))
                list.Add((part, markup));
        }
        return list;
    }

    /// <summary>
    /// Cross the size list with the colour list into child products. Variants that
    /// already exist (same size+colour under this style; only live ones count as
    /// duplicates) are skipped, so runs are safe to repeat and accumulate.
    ///
    /// Price = the request's base price plus the size and colour markups, converted to the
    /// shop's basis; without a base price it is the style's selling price plus the
    /// converted markups. Cost is copied from the style.
    ///
    /// Every variant counts as a product against the licence limit (one prospective
    /// <c>RequireHeadroomAsync(Products, #added)</c> check), so a job that would
    /// cross the cap commits nothing.
    /// </summary>
    public async Task<VariantGenerateResult> GenerateAsync(Guid styleId, VariantGenerateRequest req, CancellationToken ct = default)
    {
        var style = await db.Products.FirstOrDefaultAsync(p => p.Id == styleId, ct)
                    ?? throw new AppException("Open a product marked as a style (sizes / colours) first.", 400);
        if (!style.IsStyle) throw new AppException("Open a product marked as a style (sizes / colours) first.", 400);

        var sizes  = ParseList(req.Sizes);
        var colors = ParseList(req.Colours);
        // When one list is empty it gets a single blank entry, so the cross product still yields
        // one variant per entry of the other list, stored with a null size or colour.
        if (sizes.Count == 0 && colors.Count == 0)
            throw new AppException("Enter at least one size or one colour.", 400);
        if (sizes.Count == 0)  sizes.Add(("", 0));
        if (colors.Count == 0) colors.Add(("", 0));
        if (sizes.Count * colors.Count > MaxPerGeneration)
            throw new AppException($"That makes {sizes.Count * colors.Count} variants; add at most {MaxPerGeneration} at a time.", 400);
        var pricesIncludeTax = (await tenantSettings.GetAsync(ct)).PricesIncludeTax;

        // Reads with query filters off and an explicit tenant match, so soft-deleted children load
        // too, but the duplicate test below ignores them and their combination is created again.
        var existing = await db.Products.IgnoreQueryFilters()
            .Where(p => p.TenantId == ctx.TenantId && p.ParentProductId == styleId)
            .ToListAsync(ct);
        // SKUs of every tenant product count as taken, soft-deleted ones included.
        var usedSkus = await db.Products.IgnoreQueryFilters()
            .Where(p => p.TenantId == ctx.TenantId)
            .Select(p => p.Sku)
            .ToListAsync(ct);
        // UniqueSku adds each new SKU to this set, so variants made in the same run cannot collide
        // either.
        var usedSet = usedSkus.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var toAdd = new List<Product>();
        var skipped = 0;
        foreach (var (colour, cm) in colors)
        foreach (var (size, sm) in sizes)
        {
            // Same treats null and "" alike, so a blank placeholder matches an existing child with
            // no size or colour.
            bool dup = existing.Any(e => !e.IsDeleted
                && Same(e.Colour, colour.Length == 0 ? null : colour)
                && Same(e.Size, size.Length == 0 ? null : size));
            if (dup) { skipped++; continue; }

            // With BasePrice 20, colour markup 1 and size markup 2, the sum 23 is converted from
            // req.Basis; without a base price, only the markup 3 is converted and added to the
            // style's stored selling price.
            var price = req.BasePrice is decimal basePrice
                ? TaxBasis.ToShopBasis(basePrice + cm + sm, style.TaxRate, req.Basis, pricesIncludeTax)
                : style.SellingPrice + TaxBasis.ToShopBasis(cm + sm, style.TaxRate, req.Basis, pricesIncludeTax);
            var c = colour.Length == 0 ? null : colour;
            var s = size.Length == 0   ? null : size;
            // Any throw inside the loop abandons the whole run, because nothing is added to the
            // context until after the loop.
            if (price < 0) throw new AppException($"The price for {Label(c, s)} would be negative.", 400);
            // Sizes get a 20-character limit here on top of ParseList's 40; colours keep the 40
            // limit.
            if (s != null && s.Length > 20) throw new AppException($"Size '{s}' is too long (20 characters).", 400);

            var sku = UniqueSku(style.Sku, c, s, usedSet);
            if (sku.Length > 40) throw new AppException($"SKU {sku} would be longer than 40 characters; shorten the style SKU.", 400);
            // The name joins the style name and the label, for example "Tee - Red / M".
            toAdd.Add(CopyOf(style, sku, $"{style.Name} - {Label(c, s)}", c, s, price));
        }

        if (toAdd.Count > 0)
        {
            // Only the children actually being added count against the product limit, and the
            // check runs before AddRange, so a failure leaves nothing staged.
            await license.RequireHeadroomAsync(LimitKind.Products, toAdd.Count, ct);
            db.Products.AddRange(toAdd);
            await db.SaveChangesAsync(ct);
        }
        return new VariantGenerateResult(toAdd.Count, skipped);
    }

    // ---- variant grid: inline edits ---------------------------------------

    /// <summary>One-off variant edit: SKU, selling, cost, barcode, active. The barcode
    /// box manages the variant's single ProductBarcode row; empty clears it.</summary>
    public async Task SaveVariantAsync(Guid id, string sku, decimal price, decimal cost, string? barcode, bool active,
        PriceBasis basis, CancellationToken ct = default)
    {
        // Only children match, so a style or plain product id gives NotFound.
        var v = await db.Products.FirstOrDefaultAsync(p => p.Id == id && p.ParentProductId != null, ct)
                ?? throw new NotFoundException("Variant");
        sku = Guard.Required(sku, "SKU");
        if (price < 0 || cost < 0) throw new AppException("Prices cannot be negative.", 400);
        // Query filters are off, so a soft-deleted product still holds its SKU.
        if (await db.Products.IgnoreQueryFilters().AnyAsync(
                p => p.TenantId == ctx.TenantId && p.Sku == sku && p.Id != id, ct))
            throw new AppException($"SKU {sku} is already used.", 400);
        var pricesIncludeTax = (await tenantSettings.GetAsync(ct)).PricesIncludeTax;
        var selling = TaxBasis.ToShopBasis(price, v.TaxRate, basis, pricesIncludeTax);
        // MRP is compared with the converted selling price; a null or zero MRP skips the check.
        if (v.Mrp is > 0 and var mrp && selling > mrp)
            throw new AppException("Selling price cannot exceed MRP.", 400);
        // Cost is stored as given, with no tax-basis conversion.
        v.Sku = sku; v.SellingPrice = selling; v.CostPrice = cost; v.IsActive = active;

        // A blank or whitespace barcode becomes null, which clears every barcode of the variant
        // below.
        var code = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
        // Loads this variant's barcode rows including soft-deleted ones, so an earlier code can be
        // revived instead of duplicated.
        var codes = await db.ProductBarcodes.IgnoreQueryFilters()
            .Where(b => b.TenantId == ctx.TenantId && b.ProductId == id)
            .ToListAsync(ct);
        if (code != null &&
            await db.ProductBarcodes.AnyAsync(b => b.Code == code && b.ProductId != id, ct))
            throw new AppException($"Barcode {code} belongs to another product.", 400);
        // Only a row matching the new code stays or becomes live; every other row is soft-deleted.
        foreach (var old in codes) old.IsDeleted = old.Code != code;
        if (code != null && codes.All(c => c.Code != code))
            db.ProductBarcodes.Add(new ProductBarcode { TenantId = ctx.TenantId, ProductId = id, Code = code });
        // One save commits the product fields and the barcode changes together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Set the selling price of every variant of one size and/or one colour
    /// (basis per the page's Entered/Incl switch). Returns how many rows moved.</summary>
    public async Task<int> BulkPriceAsync(Guid styleId, string? size, string? colour, decimal price, PriceBasis basis,
        CancellationToken ct = default)
    {
        if (price < 0) throw new AppException("Prices cannot be negative.", 400);
        // Children are loaded tracked so the price changes below are saved.
        var kids = await db.Products.Where(p => p.ParentProductId == styleId).ToListAsync(ct);
        // A blank size or colour matches anything; size "M" with a blank colour hits every M
        // variant in any colour.
        var hit = kids.Where(k => (string.IsNullOrWhiteSpace(size)   || Same(k.Size, size.Trim()))
                               && (string.IsNullOrWhiteSpace(colour) || Same(k.Colour, colour.Trim()))).ToList();
        // This check comes after loading but before any change, so a call with neither size nor
        // colour alters nothing.
        if (string.IsNullOrWhiteSpace(size) && string.IsNullOrWhiteSpace(colour))
            throw new AppException("Pick a size, a colour, or both.", 400);
        var includeTax = (await tenantSettings.GetAsync(ct)).PricesIncludeTax;
        if (hit.Any(k => k.Mrp is > 0 and var mrp && TaxBasis.ToShopBasis(price, k.TaxRate, basis, includeTax) > mrp))
            throw new AppException("Selling price cannot exceed MRP.", 400);
        // Each child is converted with its own tax rate, and the returned count includes children
        // whose price was already equal.
        foreach (var k in hit) k.SellingPrice = TaxBasis.ToShopBasis(price, k.TaxRate, basis, includeTax);
        await db.SaveChangesAsync(ct);
        return hit.Count;
    }

    /// <summary>Soft-delete one variant.</summary>
    public async Task DeleteVariantAsync(Guid id, CancellationToken ct = default)
    {
        var v = await db.Products.FirstOrDefaultAsync(p => p.Id == id && p.ParentProductId != null, ct)
                ?? throw new NotFoundException("Variant");
        // Only the flag is set, and barcodes are left alone; the SKU stays taken, while
        // GenerateAsync can recreate the same size and colour.
        v.IsDeleted = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Case-insensitive, with null equal to the empty string.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Gives "Red / M", or just one part when the other is null or empty.
    /// </summary>
    private static string Label(string? colour, string? size) => string.Join(" / ",
        new[] { colour, size }.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>Colour/size code tags glued after the style SKU; a style-SKU prefix shared
    /// by many variants is exactly what makes stocktake file prefix search work. Colour
    /// codes take up to 3 characters and size codes up to 4; a clash goes to -2/-3.</summary>
    private static string UniqueSku(string styleSku, string? colour, string? size, HashSet<string> used)
    {
        // Style "TEE01", colour "Navy blue" and size "XL" give "TEE01-NAV-XL"; if that is taken,
        // "TEE01-NAV-XL-2" follows, then -3.
        var baseSku = new System.Text.StringBuilder(styleSku);
        if (colour != null) baseSku.Append('-').Append(Code(colour, 3));
        if (size != null) baseSku.Append('-').Append(Code(size, 4));
        var b = baseSku.ToString();
        var sku = b;
        // HashSet.Add both tests and reserves the SKU.
        for (var n = 2; !used.Add(sku); n++) sku = $"{b}-{n}";
        return sku;
    }

    private static string Code(string text, int max)
    {
        // Keeps letters and digits, uppercases and truncates, so "Navy" and "Navajo" both become
        // NAV; text with no letters or digits becomes "X".
        var s = new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return s.Length == 0 ? "X" : s[..Math.Min(max, s.Length)];
    }

    /// <summary>
    /// TrackStock follows Kind rather than the style's own flag, every child starts active whatever
    /// the style's state, and no barcode is created.
    /// </summary>
    private Product CopyOf(Product s, string sku, string name, string? colour, string? size, decimal price) => new()
    {
        TenantId = ctx.TenantId,
        Sku = sku,
        Name = name,
        ParentProductId = s.Id,
        Colour = colour,
        Size = size,
        IsStyle = false,
        // inherited descriptors and config; everything stays independently editable after
        CategoryId = s.CategoryId,
        SubCategoryId = s.SubCategoryId,
        Kind = s.Kind,
        UnitId = s.UnitId,
        Unit = s.Unit,
        AllowDecimalQty = s.AllowDecimalQty,
        TaxId = s.TaxId,
        TaxRate = s.TaxRate,
        DefaultSupplierId = s.DefaultSupplierId,
        CostPrice = s.CostPrice,
        SellingPrice = price,
        Mrp = s.Mrp,
        TrackStock = s.Kind == ProductKind.Stock,
        TrackBatches = s.TrackBatches,
        IsWeighed = s.IsWeighed,
        RequiresPrescription = s.RequiresPrescription,
        IsControlled = s.IsControlled,
        AgeRestricted = s.AgeRestricted,
        TracksSerial = s.TracksSerial,
        WarrantyMonths = s.WarrantyMonths,
        ReorderLevel = s.ReorderLevel,
        KitchenStation = s.KitchenStation,
        IsActive = true
    };
}
