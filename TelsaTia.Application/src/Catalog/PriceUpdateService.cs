/*
 * Previews and applies bulk changes to selling, cost, branch and batch prices, and moves prices
 * out to and back in from a CSV price sheet. PreviewAsync takes products from ScopedAsync and
 * builds one line per product, per branch or per batch through Row. ApplyAsync runs that preview
 * again with SkipUnchanged off, writes the lines that are neither blocked nor unchanged to tracked
 * entities, and adds a PriceChange row for each, all saved and committed in one transaction.
 * ExportPriceSheetAsync writes the same filtered products as CSV. ImportPricesAsync reads such a
 * sheet back, checks each filled-in new_price against MRP and cost, and then either reports a dry
 * run or applies the changes the same way.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Imports;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// Bulk price updates from the Pricing screen. Preview first, apply after, every change written to
/// price_changes, always under a transaction.
/// </summary>
public sealed class PriceUpdateService(
    IAppDbContext db,
    ICurrentContext ctx,
    IClock clock,
    PermissionService perms)
{
    /// <summary>The columns of the price sheet, in this order.</summary>
    public const string PriceSheetHeaders = "sku,name,category,branch_code,cost_price,mrp,current_price,new_price";

    /// <summary>Preview a change without writing anything.</summary>
    public async Task<IReadOnlyList<PricePreviewRow>> PreviewAsync(PriceRunRequest r, CancellationToken ct = default)
    {
        // The permission check runs before any validation or query.
        await perms.RequireAsync(Permission.ProductsPrice, ct);

        // A branch price needs at least one explicit branch. The other targets use the branch list
        // only in the Branch-only steps below.
        if (r.Target == PriceTarget.Branch && r.EffectiveBranches.Count == 0)
            throw new AppException("Choose at least one branch for a branch price.", 400);
        // The mode carries the direction, not the sign, so every mode except Set rejects a
        // negative Value. Set may take any value here, and Row later floors the result at zero.
        if (r.Mode != PriceChangeMode.Set && r.Value < 0)
            throw new AppException("Use a positive number and pick increase or decrease.", 400);
        // The 100 cap holds for both directions. PercentDown at 100 gives 0, which Row always
        // flags as blocked, either as below cost or as zero.
        if (r.Mode is PriceChangeMode.PercentUp or PriceChangeMode.PercentDown && r.Value > 100)
            throw new AppException("Percent must be 100 or less.", 400);

        // ScopedAsync returns at most 5,000 products in name order. OnlyProductIds only filters
        // within that list, so a ticked product outside the scope is dropped, not added.
        var products = await ScopedAsync(r.Scope, ct);

        // A second pass narrows it to exactly the products the pricer ticked.
        if (r.OnlyProductIds is { Count: > 0 })
        {
            var only = r.OnlyProductIds.ToHashSet();
            products = products.Where(p => only.Contains(p.Id)).ToList();
        }
        // These ids drive the branch-price, batch and stock queries below, so those queries cover
        // only the narrowed products.
        var ids = products.Select(p => p.Id).ToList();

        // IgnoreQueryFilters, scoped by hand to the current tenant.
        var cats = await db.Categories.IgnoreQueryFilters().Where(c => c.TenantId == ctx.TenantId)
            .AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        var branches = r.EffectiveBranches;
        // Branch names are loaded only for a Branch target. Every other target gets an empty
        // dictionary.
        var branchNames = r.Target == PriceTarget.Branch
            ? await db.Branches.AsNoTracking().Where(b => branches.Contains(b.Id))
                .ToDictionaryAsync(b => b.Id, b => b.Name, ct)
            : [];
        // The dictionary holds distinct ids, so this check also fails when EffectiveBranches
        // repeats an id, not only when a branch is missing.
        if (r.Target == PriceTarget.Branch && branchNames.Count != branches.Count)
            throw new AppException("One of the chosen branches was not found.", 400);

        // Stored branch prices are keyed by (branch, product), and the first row read wins for a
        // pair. A pair with no row falls back to the product's selling price in the loop.
        var current = r.Target == PriceTarget.Branch
            ? (await db.BranchPrices.AsNoTracking()
                .Where(b => branches.Contains(b.BranchId) && ids.Contains(b.ProductId)).ToListAsync(ct))
                .GroupBy(b => (b.BranchId, b.ProductId)).ToDictionary(g => g.Key, g => g.First().Price)
            : [];
        // Every batch of the scoped products is loaded. A batch with no SellingPrice of its own
        // takes the product price as its old price.
        var batches = r.Target == PriceTarget.Batch
            ? await db.Batches.AsNoTracking().Where(b => ids.Contains(b.ProductId)).ToListAsync(ct)
            : [];
        // Stock is summed over all balance rows of each product. The sum is needed only when
        // OnlyInStock is set.
        var onHand = r.Scope.OnlyInStock
            ? (await db.StockBalances.AsNoTracking().Where(b => ids.Contains(b.ProductId)).ToListAsync(ct))
                .GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.OnHand))
            : [];

        var rows = new List<PricePreviewRow>();
        foreach (var p in products)
        {
            // A product with no balance rows, or with a total of zero or less, is left out before
            // any target-specific line is built.
            if (r.Scope.OnlyInStock && onHand.GetValueOrDefault(p.Id) <= 0) continue;
            // A product with no category, or whose category id is not in cats, gets a null
            // category name.
            var cat = p.CategoryId is { } cid ? cats.GetValueOrDefault(cid) : null;

            if (r.Target == PriceTarget.Batch)
            {
                // The Batch target gives one line per batch, and none for a product without
                // batches. Each line uses the batch's MRP when the batch has one.
                foreach (var b in batches.Where(x => x.ProductId == p.Id))
                {
                    var old = b.SellingPrice ?? p.SellingPrice;
                    rows.Add(Row(p, cat, old, b.Mrp ?? p.Mrp, r, b.Id, b.BatchNo));
                }
                continue;
            }
            if (r.Target == PriceTarget.Branch)
            {
                // The Branch target gives one line per chosen branch for every product. The
                // BranchName lookup cannot miss, because the count check above matched every id.
                foreach (var b in branches)
                {
                    var old = current.TryGetValue((b, p.Id), out var x) ? x : p.SellingPrice;
                    rows.Add(Row(p, cat, old, p.Mrp, r, null, null) with
                    { BranchId = b, BranchName = branchNames[b] });
                }
                continue;
            }
            // Selling and Cost give one line per product, and only the old price basis differs.
            // For example, Cost with PercentUp 10 on a cost of 80.00 gives 88.00 before rounding.
            var basis = r.Target == PriceTarget.Cost ? p.CostPrice : p.SellingPrice;
            rows.Add(Row(p, cat, basis, p.Mrp, r, null, null));
        }

        // Narrow to the exact rows the pricer ticked.
        if (r.OnlyRowKeys is { Count: > 0 })
        {
            // Filtering by row key rather than product id lets a pricer keep one branch or batch
            // line of a product and drop the others.
            var keys = r.OnlyRowKeys.ToHashSet();
            rows = rows.Where(x => keys.Contains(x.Key)).ToList();
        }
        // A blocked line is kept even when its new price equals the old one, so the pricer still
        // sees why it will not change.
        return r.SkipUnchanged ? rows.Where(x => x.NewPrice != x.OldPrice || x.Blocked).ToList() : rows;
    }

    /// <summary>
    /// Builds one preview line: it derives a raw price from the mode, floors it at zero, rounds it,
    /// then records at most one block reason. For example, old 100.00 with PercentUp 12.5 gives
    /// 112.50; ToRupee makes that 113, and with MRP 110 the line is blocked as above MRP 110.00.
    /// </summary>
    private PricePreviewRow Row(Product p, string? cat, decimal old, decimal? mrp, PriceRunRequest r,
        Guid? batchId, string? batchNo)
    {
        // Margin ignores the old price and works from product cost: cost 60.00 at 25 gives 60 /
        // 0.75 = 80.00. A margin of 100 or more throws while lines are built, so it is raised only
        // when at least one line exists. Any mode not listed leaves the old price as it is.
        var raw = r.Mode switch
        {
            PriceChangeMode.Set => r.Value,
            PriceChangeMode.PercentUp => old * (1 + r.Value / 100m),
            PriceChangeMode.PercentDown => old * (1 - r.Value / 100m),
            PriceChangeMode.MarkupUp => old + r.Value,
            PriceChangeMode.MarkupDown => old - r.Value,
            PriceChangeMode.Margin => r.Value >= 100
                ? throw new AppException("Margin must be under 100%.", 400)
                : p.CostPrice / (1 - r.Value / 100m),
            _ => old,
        };
        // The zero floor comes before rounding, so a MarkupDown past zero ends at 0, and Minus001
        // keeps 0 at 0 rather than -0.01.
        var next = Round(Math.Max(0, raw), r.Rounding);

        // Only the first reason that applies is kept, so a price both above MRP and below cost
        // reports MRP. An MRP of null or zero turns the MRP check off.
        string? why = null;
        // Cost is not a selling price, so the MRP and cost guards do not apply to it.
        if (r.Target != PriceTarget.Cost && mrp is > 0 && next > mrp)
            why = $"above MRP {mrp:N2}";
        else if (r.Target != PriceTarget.Cost && next < p.CostPrice)
            why = $"below cost {p.CostPrice:N2}";
        else if (next <= 0)
            why = "price would be zero";

        // Both prices pass through Money.Round here, so the unchanged tests in PreviewAsync and
        // ApplyAsync compare rounded values.
        return new PricePreviewRow(p.Id, p.Sku, p.Name, cat, batchNo, batchId,
            Money.Round(old), Money.Round(next), p.CostPrice, mrp, why is not null, why);
    }

    /// <summary>How a new price is rounded into something a till can take.</summary>
    public static decimal Round(decimal value, PriceRounding rounding) => rounding switch
    {
        PriceRounding.To50p => Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2,
        PriceRounding.ToRupee => Math.Round(value, 0, MidpointRounding.AwayFromZero),
        PriceRounding.ToFive => Math.Round(value / 5, 0, MidpointRounding.AwayFromZero) * 5,
        // 62.50 -> 62.99, 120.00 -> 119.99.
        PriceRounding.Minus001 => Math.Max(0, Math.Ceiling(value) - 0.01m),
        _ => Money.Round(value),
    };

    /// <summary>
    /// Writes the previewed change. Every line that actually changed is logged to price_changes.
    /// Everything is in one transaction.
    /// </summary>
    public async Task<PriceRunResult> ApplyAsync(PriceRunRequest r, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ProductsPrice, ct);

        // The preview is rebuilt from the request, with SkipUnchanged forced off, so the unchanged
        // and blocked counts in the result cover every line.
        var preview = await PreviewAsync(r with { SkipUnchanged = false }, ct);
        // Only lines that are not blocked and whose price moves are written. A run with none of
        // these fails with 400 before any transaction starts.
        var rows = preview.Where(x => !x.Blocked && x.NewPrice != x.OldPrice).ToList();
        if (rows.Count == 0)
            throw new AppException("Nothing to change: every line is already at that price, above MRP or below cost.", 400);

        // A version 7 GUID is ordered by time, and this one id tags every PriceChange row of the
        // run.
        var runId = Guid.CreateVersion7();
        // Without a label, Describe builds one from target, mode and value; for example, Branch
        // with PercentUp 5 gives 'branch price +5%'.
        var label = string.IsNullOrWhiteSpace(r.Label) ? Describe(r) : r.Label.Trim();

        // Tracked on purpose (no AsNoTracking): the edits below are saved in the same transaction as the
        // audit rows.
        var ids = rows.Select(x => x.ProductId).Distinct().ToList();
        // The products are tracked, so setting SellingPrice or CostPrice below is picked up by the
        // one SaveChangesAsync call.
        var products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        // The branch and batch lookups in the loop run inside this transaction. The await using
        // disposes it whether or not CommitAsync is reached.
        await using var tx = await db.BeginTransactionAsync(ct);
        foreach (var row in rows)
        {
            // The ids came from these same lines, so each line's product was in the query.
            var p = products[row.ProductId];

            switch (r.Target)
            {
                case PriceTarget.Selling:
                    p.SellingPrice = row.NewPrice;
                    break;
                case PriceTarget.Cost:
                    p.CostPrice = row.NewPrice;
                    break;
                case PriceTarget.Branch:
                    // IgnoreQueryFilters: this row may already exist as a soft-deleted tombstone for that
                    // branch (delete + re-add). Without this the filtered read sees nothing, Add collides with
                    // the unique index, SaveChanges throws and the whole run rolls back.
                    var bp = await db.BranchPrices.IgnoreQueryFilters()
                        .FirstOrDefaultAsync(x => x.TenantId == ctx.TenantId && x.ProductId == p.Id
                                                  && x.BranchId == row.BranchId, ct);
                    // For a given product and branch this runs once per run, because the preview
                    // emits one line per product for each distinct chosen branch.
                    if (bp is null)
                    {
                        db.BranchPrices.Add(new BranchPrice
                        {
                            TenantId = ctx.TenantId, ProductId = p.Id, BranchId = row.BranchId!.Value,
                            Price = row.NewPrice,
                        });
                    }
                    else
                    {
                        bp.Price = row.NewPrice;
                        // Reviving a tombstone clears IsDeleted as well as setting the price, so
                        // the row is seen again through the filtered reads.
                        bp.IsDeleted = false;
                    }
                    break;
                case PriceTarget.Batch:
                    // A batch that is no longer found is skipped, and its PriceChange row is still
                    // added below.
                    var b = await db.Batches.FirstOrDefaultAsync(x => x.Id == row.BatchId, ct);
                    if (b is not null) b.SellingPrice = row.NewPrice;
                    break;
            }

            // One audit row is written per line, holding the old and new prices as the preview
            // showed them. BranchId is set only for Branch targets, and BatchId is set only on
            // batch lines.
            db.PriceChanges.Add(new PriceChange
            {
                TenantId = ctx.TenantId,
                RunId = runId,
                RunLabel = label,
                ProductId = p.Id,
                BranchId = r.Target == PriceTarget.Branch ? row.BranchId : null,
                BatchId = row.BatchId,
                Target = r.Target,
                Mode = r.Mode,
                OldPrice = row.OldPrice,
                NewPrice = row.NewPrice,
                ChangedById = ctx.UserId,
                ChangedAtUtc = clock.UtcNow,
            });
        }

        // All entity edits and audit rows go in this single save, before the commit.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The reported change is the mean of each line's PercentChange, rounded to 2 places. A
        // blocked line whose price did not move is counted both as unchanged and as blocked.
        var averageChangePercent = rows.Count == 0 ? 0m
            : Math.Round(rows.Average(x => x.PercentChange), 2);
        return new PriceRunResult(runId, label, rows.Count,
            preview.Count(x => x.NewPrice == x.OldPrice), preview.Count(x => x.Blocked), averageChangePercent);
    }

    // ---------------------------------------------------------------------- labels

    /// <summary>"SKU · name" labels for up to 500 products.</summary>
    public async Task<IReadOnlyList<(Guid Id, string Label)>> ProductLabelsAsync(IReadOnlyList<Guid> ids,
        CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ProductsPrice, ct);
        // Ids past the first 500 are dropped without an error, an id with no product gives no
        // label, and the order follows the query, not the input.
        var list = ids.Take(500).ToList();
        var rows = await db.Products.AsNoTracking().Where(p => list.Contains(p.Id))
            .Select(p => new { p.Id, p.Sku, p.Name }).ToListAsync(ct);
        return rows.Select(p => (p.Id, $"{p.Sku} · {p.Name}")).ToList();
    }

    // ------------------------------------------------------------------ import

    /// <summary>
    /// The cost + price sheet, filtered the same way as the screen so the buyer downloads what she is
    /// looking at. Branch prices get one row per branch chosen, so a sheet loaded back in lands on the
    /// right shop.
    /// </summary>
    public async Task<string> ExportPriceSheetAsync(PriceScope scope, IReadOnlyList<Guid>? branchIds,
        CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ProductsPrice, ct);
        // This uses the same ScopedAsync filter as the preview, so the sheet holds at most 5,000
        // products in name order.
        var products = await ScopedAsync(scope, ct);
        var cats = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Invariant culture writes numbers with a period as the decimal separator, whatever the
        // server culture.
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        var lines = new List<string[]>();
        // With branches chosen, the sheet has one row per branch and product, ordered by branch
        // code then product name, so 3 branches and 200 products give 600 rows. Ids with no branch
        // add no rows.
        if (branchIds is { Count: > 0 })
        {
            var branches = await db.Branches.AsNoTracking().Where(b => branchIds.Contains(b.Id))
                .OrderBy(b => b.Code).ToListAsync(ct);
            var ids = products.Select(p => p.Id).ToList();
            var prices = await db.BranchPrices.AsNoTracking()
                .Where(x => branchIds.Contains(x.BranchId) && ids.Contains(x.ProductId)).ToListAsync(ct);
            // current_price on a branch row is the stored branch price when there is one, else the
            // selling price, the same fallback PreviewAsync uses for the old price.
            var have = prices.GroupBy(x => (x.BranchId, x.ProductId)).ToDictionary(g => g.Key, g => g.First().Price);

            foreach (var b in branches)
                foreach (var p in products)
                    lines.Add([p.Sku, p.Name, p.CategoryId is { } c ? cats.GetValueOrDefault(c) : "",
                        b.Code, p.CostPrice.ToString(inv), p.Mrp?.ToString(inv) ?? "",
                        (have.TryGetValue((b.Id, p.Id), out var px) ? px : p.SellingPrice).ToString(inv), ""]);
        }
        else
        {
            // Without branches, branch_code is left empty, which the import reads as a change to
            // the product's own selling price.
            foreach (var p in products)
                lines.Add([p.Sku, p.Name, p.CategoryId is { } c ? cats.GetValueOrDefault(c) : "",
                    "", p.CostPrice.ToString(inv), p.Mrp?.ToString(inv) ?? "", p.SellingPrice.ToString(inv), ""]);
        }
        // The header order must match the cell order of each line. new_price is always written
        // empty, so any row left untouched is skipped on import.
        return Csv.Write(PriceSheetHeaders.Split(','), lines);
    }

    /// <summary>
    /// Loads the price side of a filled-in cost + price sheet: the same file the download produces, with
    /// new_price filled in. A row with no new_price is skipped, so a sheet can be limited to the few lines
    /// she actually changed. Product is matched by SKU or barcode and branch by code, case-insensitively,
    /// and a missing match is a row error rather than a guess.
    /// </summary>
    public async Task<PriceImportResult> ImportPricesAsync(string csv, bool dryRun, string? label,
        CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ProductsPrice, ct);

        var rows = Csv.Read(csv, out var headers, ImportAliases.PriceSheet);
        var lines = new List<PriceImportLine>();
        var errors = new List<ImportError>();
        // Both required columns are checked first. A missing one ends the import with row-1 errors
        // and no lines.
        if (!headers.Contains("sku"))
            errors.Add(new(1, "Missing column 'sku'." + ImportAliases.Hint(ImportAliases.PriceSheet, "sku")));
        if (!headers.Contains("new_price"))
            errors.Add(new(1, "Missing column 'new_price'." + ImportAliases.Hint(ImportAliases.PriceSheet, "new_price")));
        if (errors.Count > 0)
            return new PriceImportResult(dryRun, 0, lines, errors, 0, 0, 0, null);
        // The row limit is checked only after the headers. A file that is too large returns its
        // row count, no lines and one error.
        if (rows.Count > 20000) return new PriceImportResult(dryRun, rows.Count, lines,
            [new(1, "At most 20,000 rows per file.")], 0, 0, 0, null);

        // Products, barcodes, branches and branch prices are loaded in full, so every row lookup
        // below is an in-memory dictionary hit. When SKUs or barcodes repeat, ignoring case, the
        // first one read is kept.
        var products = await db.Products.AsNoTracking().ToListAsync(ct);
        var bySku = products.GroupBy(p => p.Sku, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var codes = await db.ProductBarcodes.AsNoTracking().ToListAsync(ct);
        var byCode = codes.GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().ProductId, StringComparer.OrdinalIgnoreCase);
        var productsById = products.ToDictionary(p => p.Id);
        var branches = await db.Branches.AsNoTracking().ToListAsync(ct);
        var branchByCode = branches.ToDictionary(b => b.Code, StringComparer.OrdinalIgnoreCase);
        var current = await db.BranchPrices.AsNoTracking().ToListAsync(ct);
        var existing = current.GroupBy(b => (b.BranchId, b.ProductId)).ToDictionary(g => g.Key, g => g.First().Price);

        // A null branch here means the product's own selling price, so a product may appear once
        // per branch plus once without a branch.
        var seen = new HashSet<(Guid Product, Guid? Branch)>();
        var changes = new List<(Product Product, Guid? Branch, string? BranchName, decimal Old, decimal New)>();
        int unchanged = 0, blocked = 0;

        for (var i = 0; i < rows.Count; i++)
        {
            var n = i + 2;  // row 1 is the header
            var kv = rows[i];
            var np = Csv.Get(kv, "new_price");
            if (np.Length == 0) continue;   // a row with nothing entered is a line she is not changing

            var skuIn = Csv.Get(kv, "sku");
            // The SKU is tried first, then the barcode. A barcode whose product is not in the list
            // gives null and a row error.
            var product = bySku.GetValueOrDefault(skuIn)
                ?? (byCode.TryGetValue(skuIn, out var pid) ? productsById.GetValueOrDefault(pid) : null);
            if (product is null) { errors.Add(new(n, $"No product with SKU or barcode '{skuIn}'.")); continue; }
            // The amount must parse and lie between 0 and 1,000,000,000. A value outside that
            // range is a row error; it is not clamped.
            if (!Csv.TryDecimal(np, out var newPrice) || newPrice < 0 || newPrice > 1000000000)
            { errors.Add(new(n, $"{product.Sku}: new_price '{np}' is not a valid amount.")); continue; }
            // The amount is rounded before the guards and the unchanged test run.
            newPrice = Money.Round(newPrice);

            Guid? branchId = null;
            string? branchName = null;
            var bc = Csv.Get(kv, "branch_code");
            // An empty branch_code targets the selling price. A code that matches no branch is an
            // error for that row only.
            if (bc.Length > 0)
            {
                if (!branchByCode.TryGetValue(bc, out var b))
                { errors.Add(new(n, $"{product.Sku}: no branch with code '{bc}'.")); continue; }
                branchId = b.Id;
                branchName = b.Name;
            }
            // The duplicate check runs after product and branch are resolved, so a SKU row and a
            // barcode row for the same product still collide.
            if (!seen.Add((product.Id, branchId)))
            { errors.Add(new(n, $"{product.Sku} appears twice{(branchId is null ? "" : $" for branch {bc}")}.")); continue; }

            // For a branch row, the old price is the stored branch price when there is one, else
            // the selling price, the same fallback the export uses.
            var old = branchId is { } ? existing.GetValueOrDefault((branchId.Value, product.Id), product.SellingPrice)
                                      : product.SellingPrice;

            // These guards match Row for non-cost targets, in the same order: above a positive
            // MRP, then below cost, then zero or less. For example, MRP 50, cost 30 and a new
            // price of 55 is blocked as above MRP 50.00.
            string? flag = null;
            if (product.Mrp is > 0 && newPrice > product.Mrp) flag = $"above MRP {product.Mrp:N2}";
            else if (newPrice < product.CostPrice) flag = $"below cost {product.CostPrice:N2}";
            else if (newPrice <= 0) flag = "price would be zero";

            // A blocked row counts as blocked even when its price equals the current one.
            var action = flag is not null ? "blocked" : newPrice == old ? "unchanged" : "change";
            lines.Add(new(n, product.Sku, product.Name, bc, old, newPrice, action, flag));
            if (action == "blocked") blocked++;
            else if (action == "unchanged") unchanged++;
            else changes.Add((product, branchId, branchName, old, newPrice));
        }

        // Any row error returns without writing anything and reports zero changes, dry run or not.
        // lines then holds only the rows that passed.
        if (errors.Count > 0)
            return new(dryRun, rows.Count, lines, errors, 0, unchanged, blocked, null);
        // A real run with nothing to change fails. A dry run with nothing to change still returns
        // its lines and counts.
        if (changes.Count == 0 && !dryRun)
            throw new AppException("Nothing to change: every filled-in price is already current, or blocked.", 400);

        if (dryRun)
            return new(true, rows.Count, lines, errors, changes.Count, unchanged, blocked, null);

        var runId = Guid.CreateVersion7();
        // An upload given no label gets a fixed run label.
        var runLabel = string.IsNullOrWhiteSpace(label) ? "Price sheet upload" : label.Trim();

        // Tracked on purpose for the same reason as ApplyAsync: one transaction across the edits and the
        // price_changes rows.
        var ids = changes.Select(c => c.Product.Id).Distinct().ToList();
        var map = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        await using var tx = await db.BeginTransactionAsync(ct);
        foreach (var c in changes)
        {
            var p = map[c.Product.Id];
            // A row with no branch writes the product's selling price. The import never touches
            // cost or batch prices.
            if (c.Branch is null)
            {
                p.SellingPrice = c.New;
            }
            else
            {
                // IgnoreQueryFilters for the soft-deleted-tombstone reason above.
                var bp = await db.BranchPrices.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(x => x.TenantId == ctx.TenantId && x.ProductId == p.Id
                                              && x.BranchId == c.Branch.Value, ct);
                // This is the same revive-or-add path as the Branch case in ApplyAsync.
                if (bp is null)
                    db.BranchPrices.Add(new BranchPrice
                    {
                        TenantId = ctx.TenantId, ProductId = p.Id, BranchId = c.Branch.Value, Price = c.New,
                    });
                else
                {
                    bp.Price = c.New;
                    bp.IsDeleted = false;
                }
            }

            // Import rows are logged as Set changes, with target Branch or Selling depending on
            // whether the row named a branch.
            db.PriceChanges.Add(new PriceChange
            {
                TenantId = ctx.TenantId, RunId = runId, RunLabel = runLabel, ProductId = p.Id,
                BranchId = c.Branch, Target = c.Branch is { } ? PriceTarget.Branch : PriceTarget.Selling,
                Mode = PriceChangeMode.Set, OldPrice = c.Old, NewPrice = c.New,
                ChangedById = ctx.UserId, ChangedAtUtc = clock.UtcNow,
            });
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The result carries the resolved run label, which is also written on every price_changes
        // row of this run.
        return new(false, rows.Count, lines, errors, changes.Count, unchanged, blocked, runLabel);
    }

    /// <summary>
    /// Builds the default run label as target followed by mode; for example, Cost with MarkupDown
    /// 2.5 gives 'cost -2.50'. Any mode not listed, Margin included, gets the margin wording.
    /// </summary>
    private static string Describe(PriceRunRequest r)
    {
        var what = r.Target switch { PriceTarget.Branch => "branch price", PriceTarget.Batch => "batch price",
            PriceTarget.Cost => "cost", _ => "price" };
        var how = r.Mode switch
        {
            PriceChangeMode.Set => $"set to {r.Value:N2}",
            PriceChangeMode.PercentUp => $"+{r.Value:0.##}%",
            PriceChangeMode.PercentDown => $"-{r.Value:0.##}%",
            PriceChangeMode.MarkupUp => $"+{r.Value:N2}",
            PriceChangeMode.MarkupDown => $"-{r.Value:N2}",
            _ => $"{r.Value:0.##}% margin on cost",
        };
        return $"{what} {how}";
    }

    /// <summary>
    /// Joins whichever scope filters are set with AND, and unset filters add nothing, so an empty
    /// scope returns the first 5,000 products by name.
    /// </summary>
    private async Task<List<Product>> ScopedAsync(PriceScope s, CancellationToken ct)
    {
        IQueryable<Product> q = db.Products.AsNoTracking();
        if (s.ProductIds is { Count: > 0 })
        {
            var ids = s.ProductIds.ToList();
            q = q.Where(p => ids.Contains(p.Id));
        }
        if (s.CategoryId is { } c) q = q.Where(p => p.CategoryId == c);
        if (s.SubCategoryId is { } sc) q = q.Where(p => p.SubCategoryId == sc);
        if (s.SupplierId is { } sup) q = q.Where(p => p.DefaultSupplierId == sup);
        if (!string.IsNullOrWhiteSpace(s.Search))
        {
            var term = s.Search.Trim();
            // Search keeps products whose name contains the trimmed term, through SQL LIKE, or
            // whose SKU equals it exactly.
            q = q.Where(p => EF.Functions.Like(p.Name.ToLower(), $"%{term.ToLower()}%") || p.Sku == term);
        }
        // Bounded: a price change across 5,000 lines is already more than a human is reviewing.
        return await q.OrderBy(p => p.Name).Take(5000).ToListAsync(ct);
    }
}
