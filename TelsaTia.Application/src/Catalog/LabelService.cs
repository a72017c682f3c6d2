/*
 * Builds the data behind shelf-label printing and keeps the saved label designs. Each async method
 * first requires the label-print permission; the static helpers check nothing. ListAsync narrows
 * the product query by the caller's filters, caps it at MaxRows, and only then reads barcodes,
 * categories, stock balances and price changes for that page. It turns each product into a
 * LabelRow, with its price worked out by ShelfPriceOf. ToCsv then writes those rows out, one line
 * per barcode. Designs are normalised when saved and again when read, and AssignInternalAsync
 * continues the highest existing numbered code under InternalPrefix.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Catalog;

/// <summary>Printing what the shelf shows: the shelf price.</summary>
/// <remarks>Every read and write here takes the label-print permission.</remarks>
/// <exception cref="AppException">No permission, a bad design name or too many products at
/// once — the message is as-is.</exception>
public sealed class LabelService(IAppDbContext db, ICurrentContext ctx, TenantSettingsProvider settings, PermissionService perms)
{
    /// <remarks>Enough for one print run; beyond it the list only slows down.</remarks>
    public const int MaxRows = 2000;
    /// <summary>
    /// Caps two things: how many ids ProductLabelsAsync reads, and the default copy count per
    /// product when ListAsync prints by goods receipt.
    /// </summary>
    public const int MaxCopies = 500;

    /// <remarks>The prefix of store-assigned labels.</remarks>
    public const string InternalPrefix = "CP";

    /// <summary>Lets one AssignInternalAsync at a time read the highest code and add after it.</summary>
    private static readonly SemaphoreSlim AssignGate = new(1, 1);

    /// <summary>The display labels (SKU · name) of these products.</summary>
    /// <param name="ids">The productIds of the lines. Only the first <see cref="MaxCopies"/> are
    /// read.</param>
    public async Task<IReadOnlyList<(Guid ProductId, string Label)>> ProductLabelsAsync(
        IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);
        // Ids past the first MaxCopies are dropped without an error. A repeated id still yields
        // one row, because the query matches each product once.
        var list = ids.Take(MaxCopies).ToList();
        // Ids with no matching product are simply absent from the result, and rows come back in
        // database order rather than the order of the ids.
        var rows = await db.Products.AsNoTracking()
            .Where(p => list.Contains(p.Id))
            .Select(p => new { p.Id, p.Sku, p.Name })
            .ToListAsync(ct);
        return [.. rows.Select(p => (p.Id, $"{p.Sku} · {p.Name}"))];
    }

    /// <summary>The saved designs, by name, each normalised on the read.</summary>
    public async Task<IReadOnlyList<TemplateRow>> TemplatesAsync(CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);
        // Each row goes through Read, so a design whose JSON does not parse is listed as a fresh
        // default design rather than failing the whole list.
        return [.. (await db.LabelTemplates.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct))
            .Select(t => new TemplateRow(t.Id, t.Name, JsonSerializer.Serialize(Read(t.Json))))];
    }

    /// <summary>Saves a design under a name that is taken already, or a new one.</summary>
    /// <param name="name">Up to eighty characters; the normalised design is what is stored.</param>
    /// <exception cref="AppException">No permission, an empty or over-long name — the message is
    /// as-is.</exception>
    public async Task SaveTemplateAsync(string name, LabelDesign design, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);
        // A null name becomes empty and is trimmed before both checks. A whitespace-only name
        // therefore fails as empty, and the 80-character limit counts only the trimmed text.
        name = (name ?? "").Trim();
        if (name.Length == 0)
        {
            throw new AppException("Give the design a name.", 400);
        }
        if (name.Length > 80)
        {
            throw new AppException("The name is too long (80 characters).", 400);
        }
        var json = JsonSerializer.Serialize(design.Normalize());
        // A row with this exact name is overwritten in place, so within this method the name acts
        // as the key of a design.
        var row = await db.LabelTemplates.FirstOrDefaultAsync(x => x.Name == name, ct);
        if (row is null)
        {
            // A new row and an overwritten one both get a fresh UpdatedAtUtc.
            db.LabelTemplates.Add(new LabelTemplate { Name = name, Json = json, UpdatedAtUtc = DateTime.UtcNow });
        }
        else
        {
            row.Json = json;
            row.UpdatedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteTemplateAsync(Guid id, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);
        var row = await db.LabelTemplates.FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown id returns quietly without saving, so deleting twice does no harm.
        if (row is null)
        {
            return;
        }
        db.LabelTemplates.Remove(row);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Used only by Read. Case-insensitive property names let stored JSON bind even when its casing
    /// differs from the LabelDesign properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>A saved design, its JSON already read and normalised.</summary>
    /// <param name="Json">The serialised design — normalised on the read too, so a row written
    /// by an older shape reads as a design rather than a gap until it is saved.</param>
    public sealed record TemplateRow(Guid Id, string Name, string Json);

    private static LabelDesign Read(string json)
    {
        // A JSON literal null gives a normalised default design, while a JsonException gives a new
        // LabelDesign that is not normalised. Other exceptions are not caught.
        try { return (JsonSerializer.Deserialize<LabelDesign>(json, JsonOpts) ?? new LabelDesign()).Normalize(); }
        catch (JsonException) { return new LabelDesign(); }
    }

    /// <summary>The shelf price: the selling price, with tax added when prices are entered
    /// without it.</summary>
    /// <remarks>Takes the pricing mode the caller already reads, so a page that prints a hundred
    /// labels asks the tenant once rather than once per code.</remarks>
    public static decimal ShelfPriceOf(decimal sellingPrice, decimal taxRate, bool pricesIncludeTax)
        => pricesIncludeTax ? sellingPrice : Money.Round(sellingPrice * (1 + taxRate / 100m));

    /// <summary>The last forty goods receipts a clerk might print against, newest first, by their
    /// documents.</summary>
    public async Task<IReadOnlyList<ReceiptOption>> RecentReceiptsAsync(CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);
        // Ties on ReceivedDate are broken by the later DocumentNo first. Only the newest 40
        // receipts are read.
        var rows = await db.GoodsReceipts.AsNoTracking()
            .OrderByDescending(g => g.ReceivedDate).ThenByDescending(g => g.DocumentNo)
            .Take(40)
            .ToListAsync(ct);
        // Reads the whole supplier table into a map. A receipt whose SupplierId is not in it gets
        // a null supplier name.
        var sup = await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        return [.. rows.Select(g => new ReceiptOption(g.Id, g.DocumentNo, g.ReceivedDate, sup.GetValueOrDefault(g.SupplierId)))];
    }

    /// <returns>The page, in product name order, capped at <see cref="MaxRows"/>.</returns>
    /// <remarks>One query per question rather than per row: the codes, categories and balances
    /// are each read once for the whole page. Per product, the single-unit barcode leads, the
    /// rest follow by code.</remarks>
    /// <exception cref="AppException">Missing permission — the message is as-is.</exception>
    public async Task<IReadOnlyList<LabelRow>> ListAsync(LabelQuery q, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);

        // Reads the tenant settings once for the whole page. Only PricesIncludeTax is used, passed
        // to ShelfPriceOf for every row.
        var tenant = await settings.GetAsync(ct);

        // Buyable rows only: style headers are not bought alone, and a service has no shelf.
        IQueryable<Product> products = db.Products.AsNoTracking()
            .Where(p => !p.IsStyle && p.Kind != ProductKind.Service);
        // Inactive products are left out unless the query asks for them.
        if (!q.IncludeInactive)
        {
            products = products.Where(p => p.IsActive);
        }
        var wanted = q.ProductIds;
        // A null or empty id list means no id filter, not an empty result.
        if (wanted is { Count: > 0 })
        {
            products = products.Where(p => wanted.Contains(p.Id));
        }
        if (q.CategoryId is { } cat)
        {
            // One category id matches a product through either its main category or its
            // subcategory.
            products = products.Where(p => p.CategoryId == cat || p.SubCategoryId == cat);
        }
        if (q.SupplierId is { } sup)
        {
            products = products.Where(p => p.DefaultSupplierId == sup);
        }
        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            // The trimmed search text is wrapped in % so it matches anywhere in the name, the SKU
            // or any of the product's barcodes.
            var like = $"%{q.Search.Trim()}%";
            products = products.Where(p => EF.Functions.Like(p.Name.ToLower(), like.ToLower()) || EF.Functions.Like(p.Sku, like)
                || db.ProductBarcodes.Any(b => b.ProductId == p.Id && EF.Functions.Like(b.Code, like)));
        }
        // Stays null when not printing by receipt, which makes every row default to one copy.
        Dictionary<Guid, int>? receivedQty = null;
        if (q.GoodsReceiptId is { } grn)
        {
            // Quantity + FreeQuantity per product, rounded up and capped at MaxCopies: the
            // received quantity is what by-the-receipt printing defaults each product to.
            var receipt = await db.GoodsReceiptLines.AsNoTracking()
                .Where(l => l.GoodsReceiptId == grn)
                .ToListAsync(ct);
            // Example: two lines for one product with 3.5 + 1 free and 2 + 0 sum to 6.5, which
            // rounds up to 7 copies. A sum of 620 is capped at 500.
            receivedQty = receipt.GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => (int)Math.Min(MaxCopies, Math.Ceiling(g.Sum(l => l.Quantity + l.FreeQuantity))));
            var received = receivedQty.Keys.ToList();
            // Products that are not on the receipt are removed from the list.
            products = products.Where(p => received.Contains(p.Id));
        }

        Dictionary<Guid, DateTime> changed;
        // With a cutoff, changes to either the Selling or the Mrp target count. Without one, the
        // query further down counts only Selling changes.
        if (q.PriceChangedSinceUtc is { } since)
        {
            // The newest change per product since the cutoff; only those products are listed.
            changed = (await db.PriceChanges.AsNoTracking()
                    .Where(c => c.ChangedAtUtc >= since
                        && (c.Target == PriceTarget.Selling || c.Target == PriceTarget.Mrp))
                    .Select(c => new { c.ProductId, c.ChangedAtUtc })
                    .ToListAsync(ct))
                .GroupBy(c => c.ProductId)
                .ToDictionary(g => g.Key, g => g.Max(c => c.ChangedAtUtc));
            var changedIds = changed.Keys.ToList();
            products = products.Where(p => changedIds.Contains(p.Id));
        }
        else
        {
            // An empty map makes every row's PriceChangedAtUtc null until the later query fills
            // it.
            changed = [];
        }

        // Take before the per-row reads: the codes and balances below key on these ids, so an
        // over-asking print stops at MaxRows instead of reading the tenant's whole catalogue.
        var products2 = await products.OrderBy(p => p.Name).Take(MaxRows).ToListAsync(ct);
        var pids2 = products2.Select(p => p.Id).ToList();
        // Sorting the bool descending puts pack-quantity-1 codes first, then orders by Code. For
        // example, codes B (pack 1), A (pack 6) and C (pack 1) give B, C, A, and B becomes the
        // row's lead Barcode.
        var codes = (await db.ProductBarcodes.AsNoTracking().Where(b => pids2.Contains(b.ProductId)).ToListAsync(ct))
            .GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.PackQty == 1).ThenBy(b => b.Code).ToList());
        // Reads every category. The row's category name comes only from CategoryId, never from
        // SubCategoryId.
        var cats = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Summed per product across all its balances.
        var onHand = (await db.StockBalances.AsNoTracking()
                .Where(b => pids2.Contains(b.ProductId)).ToListAsync(ct))
            .GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.OnHand));

        // Without a cutoff, the newest shelf-price change per product on the page.
        if (q.PriceChangedSinceUtc is null && pids2.Count > 0)
        {
            // The Count guard skips the query when the page is empty, and the filter keeps it to
            // the page's ids.
            changed = (await db.PriceChanges.AsNoTracking()
                    .Where(c => pids2.Contains(c.ProductId) && c.Target == PriceTarget.Selling)
                    .Select(c => new { c.ProductId, c.ChangedAtUtc })
                    .ToListAsync(ct))
                .GroupBy(c => c.ProductId)
                .ToDictionary(g => g.Key, g => g.Max(c => c.ChangedAtUtc));
        }

        // Deferred: the rows are built only when the list is materialised at the return.
        IEnumerable<LabelRow> rows = products2.Select(p =>
        {
            List<string> productCodes = codes.TryGetValue(p.Id, out var cs) ? [.. cs.Select(c => c.Code)] : [];
            // Example of the price: a selling price of 100 at an 18% tax rate, with prices entered
            // without tax, gives 100 × 1.18 = 118 after Money.Round. With prices entered with tax,
            // the shelf price stays 100.
            return new LabelRow(p.Id, p.Sku, p.Name,
                p.CategoryId is { } c && cats.TryGetValue(c, out var catName) ? catName : null,
                p.Unit,
                productCodes.FirstOrDefault(),
                productCodes,
                ShelfPriceOf(p.SellingPrice, p.TaxRate, tenant.PricesIncludeTax),
                p.Mrp,
                onHand.GetValueOrDefault(p.Id),
                changed.TryGetValue(p.Id, out var chg) ? chg : null,
                receivedQty is null ? 1 : receivedQty.GetValueOrDefault(p.Id, 1));
        });
        if (q.OnlyWithoutBarcode)
        {
            // Runs in memory after the MaxRows cap, so it only thins out the page that was already
            // read.
            rows = rows.Where(r => r.Barcode is null);
        }
        return [.. rows];
    }

    /// <summary>Scans every code once and points at the ones that reach more than one product.</summary>
    /// <remarks>A clerk scanning a shared code would otherwise be shown a product that may not be
    /// the one on the scanner.</remarks>
    /// <returns>Per code, the products it reaches; codes reaching one are not in it.</returns>
    public async Task<IReadOnlyList<DuplicateBarcode>> DuplicatesAsync(CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);
        // Reads every barcode row. Codes are grouped ignoring case, so "abc" and "ABC" count as
        // one code. The same product listed twice under a code does not count as a duplicate.
        var rows = (await db.ProductBarcodes.AsNoTracking().Select(b => new { b.Code, b.ProductId }).ToListAsync(ct))
            .GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(x => x.ProductId).Distinct().Count() > 1)
            .ToList();
        // When there are no duplicates, the product lookup is skipped entirely.
        if (rows.Count == 0)
        {
            return [];
        }
        var ids = rows.SelectMany(g => g.Select(x => x.ProductId)).Distinct().ToList();
        // Names are read only for the products involved. A product missing from the map shows as
        // "?".
        var names = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => $"{p.Name} ({p.Sku})", ct);
        // Each group's key keeps the casing of its first code as read, and the groups are sorted
        // by that key.
        return [.. rows
            .Select(g => new DuplicateBarcode(g.Key, [.. g.Select(x => x.ProductId).Distinct().Select(i => names.GetValueOrDefault(i, "?"))]))
            .OrderBy(d => d.Code)];
    }

    /// <summary>Gives every one of these products that has no barcode yet a store-assigned one —
    /// a local serial of at least eight digits under <see cref="InternalPrefix"/>. One per
    /// product, idempotent: a product that already has a barcode is left alone; style headers
    /// are skipped.</summary>
    /// <returns>How many were given one.</returns>
    public async Task<int> AssignInternalAsync(IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LabelPrint, ct);
        // An empty list returns 0 before any transaction or query.
        if (productIds.Count == 0)
        {
            return 0;
        }
        // Over MaxRows, the call fails with 400 and nothing is written.
        if (productIds.Count > MaxRows)
        {
            throw new AppException($"Do {MaxRows} products at a time at most.", 400);
        }
        await AssignGate.WaitAsync(ct);
        try
        {
            // The codes the store already assigned, so a new one continues the run.
            await using var tx = await db.BeginTransactionAsync(ct);
            // The products in the request that already have any barcode, store-assigned or not. These
            // are skipped.
            var have = (await db.ProductBarcodes.AsNoTracking()
                    .Where(b => productIds.Contains(b.ProductId)).Select(b => b.ProductId).ToListAsync(ct))
                .ToHashSet();
            var taken = await db.ProductBarcodes.AsNoTracking()
                .Where(b => b.Code.StartsWith(InternalPrefix)).Select(b => b.Code).ToListAsync(ct);
            // Example: taken codes CP00000041, CP00000007 and CPX parse to 41, 7 and 0, so next is 42
            // and the first new code is CP00000042. With no CP codes, numbering starts at CP00000001.
            // D8 pads to at least eight digits and grows past them.
            long next = taken.Select(c => long.TryParse(c[InternalPrefix.Length..], out var n) ? n : 0L).DefaultIfEmpty(0L).Max() + 1;
            // Unknown ids and style headers drop out here. Other kinds, services included, can still
            // be given a code.
            var ids = await db.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id) && !p.IsStyle)
                .Select(p => p.Id).ToListAsync(ct);
            int added = 0;
            foreach (var id in ids.Where(i => !have.Contains(i)))
            {
                db.ProductBarcodes.Add(new ProductBarcode
                {
                    TenantId = ctx.TenantId, ProductId = id, Code = $"{InternalPrefix}{next++:D8}", PackQty = 1,
                });
                added++;
            }
            // All new codes are saved in one SaveChanges before the transaction commits.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return added;
        }
        finally
        {
            AssignGate.Release();
        }
    }

    public static string ToCsv(IReadOnlyList<LabelRow> rows)
    {
        // The header has nine columns and each line ends with CRLF.
        var sb = new StringBuilder("SKU,Name,Category,Unit,Barcode,Shelf price,MRP,On hand,Price last changed (UTC)\r\n");
        foreach (var r in rows)
        {
            // One line per barcode, so a label printer's data source carries them all; a product
            // without one still gets its row, with the cell empty.
            IReadOnlyList<string> barcodes = r.Barcodes.Count > 0 ? r.Barcodes : [""];
            // Each barcode yields its own line, repeating the product's other cells.
            foreach (var barcode in barcodes)
            {
                // Text cells go through Csv and are quoted. Number and date cells are written
                // unquoted in invariant culture: a price of 118 becomes "118.00", an on-hand of
                // 12.5 becomes "12.5", 3 becomes "3", and a missing MRP or change date leaves the
                // cell empty.
                sb.Append(string.Join(',', Csv(r.Sku), Csv(r.Name), Csv(r.Category), Csv(r.Unit), Csv(barcode),
                        r.ShelfPrice.ToString("0.00", CultureInfo.InvariantCulture),
                        r.Mrp?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                        r.OnHand.ToString("0.####", CultureInfo.InvariantCulture),
                        r.PriceChangedAtUtc?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? ""))
                    .Append("\r\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>Quotes a cell and guards the spreadsheet ones against formula injection: a Name
    /// of <c>=HYPERLINK(...)</c> would otherwise run when the file is opened. The value is
    /// prefixed with an apostrophe instead, which a spreadsheet renders as text. A missing value
    /// gives an empty cell.</summary>
    internal static string Csv(string? s)
        => s is null ? ""
            : s.Length > 0 && "=+-@".Contains(s[0]) ? $"\"'{s.Replace("\"", "\"\"")}\"" : $"\"{s.Replace("\"", "\"\"")}\"";
}
