/*
 * Keeps recipes that make one finished product from ingredient products, prices them from the
 * ingredients' current cost prices, and posts production as a stock adjustment. The read paths
 * load a recipe with its lines, then fetch every referenced product in one query keyed by id, and
 * price each line as quantity times cost price, dividing by the yield through UnitCostOf.
 * GetForEditAsync writes the lines back as "SKU, quantity" text that ParseIngredients and
 * SaveAsync read again, so editing round-trips through that one format. ApplyCostAsync reuses
 * GetAsync's unit cost. ProduceAsync checks branch stock, then hands StockAdjustmentService one
 * adjustment with negative ingredient lines and a positive output line.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Application.Inventory;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// Recipes and production: a finished product made from a batch of ingredients.
///
/// Two operations are kept apart on purpose:
///
///   1. PRODUCE (below). The ingredients are issued and the finished product is
///      produced, and both are posted as one stock adjustment so the AUDIT trail
///      shows where the stock went and where it came from, with the cost rolled up.
///
///   2. APPLY COST. When the owner runs this, the product's COST PRICE is set to
///      what its batch works out to at current ingredient costs. Until then the
///      recipe is a calculator.
///
/// Production never moves a product's cost price; only applying the cost does.
/// </summary>
public sealed class RecipeService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly TenantSettingsProvider _settings;
    private readonly PermissionService _perms;
    private readonly StockAdjustmentService _adjustments;

    public RecipeService(IAppDbContext db, ICurrentContext ctx, IClock clock,
        TenantSettingsProvider settings, PermissionService perms,
        StockAdjustmentService adjustments)
    {
        _db = db; _ctx = ctx; _clock = clock; _settings = settings; _perms = perms;
        _adjustments = adjustments;
    }

    /// <summary>
    /// Only SaveAsync and ProduceAsync call this gate; listing, reading, deleting and applying cost
    /// run whether the feature is on or off.
    /// </summary>
    private async Task RequireFeatureAsync(CancellationToken ct)
    {
        if (!await _settings.HasAsync(FeatureFlags.RecipeCosting, ct))
            throw new AppException(
                "Recipes & costing is switched off for this business (Settings > Features).", 400);
    }

    /// <summary>Unit cost of a product the way this module computes it everywhere.</summary>
    public static decimal UnitCostOf(decimal batchCost, decimal yield) =>
        yield <= 0 ? 0m : Math.Round(batchCost / yield, 4);

    /// <summary>
    /// Listing asks for CatalogWrite, the same permission as editing. An ingredient whose product
    /// is gone adds nothing to the cost, and a missing output shows "?" and zero prices.
    /// </summary>
    public async Task<IReadOnlyList<RecipeRow>> ListAsync(CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.CatalogWrite, ct);
        var recipes = await _db.Recipes.AsNoTracking().Include(r => r.Lines)
            .OrderBy(r => r.Name).ToListAsync(ct);
        // Ingredient ids and output ids from every recipe are merged and de-duplicated, so one
        // product query serves the whole list.
        var ids = recipes.SelectMany(r => r.Lines.Select(l => l.IngredientProductId).Append(r.ProductId)).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        return recipes.Select(r =>
        {
            products.TryGetValue(r.ProductId, out var output);
            // Unlike GetAsync, line costs are summed without per-line rounding. Example: flour 2.5
            // at 1.20 plus sugar 0.5 at 2.00 gives 4.00, and a yield of 12 gives a unit cost of
            // 0.3333.
            var cost = r.Lines.Sum(l => products.TryGetValue(l.IngredientProductId, out var p) ? l.Quantity * p.CostPrice : 0m);
            return new RecipeRow(r.Id, r.Name, r.ProductId, output?.Name ?? "?", output?.Sku ?? "?",
                r.YieldQuantity, UnitCostOf(cost, r.YieldQuantity),
                output?.SellingPrice ?? 0m, output?.CostPrice ?? 0m, r.IsActive);
        }).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id. GetForEditAsync and ApplyCostAsync build on this view.
    /// </summary>
    public async Task<RecipeView?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.CatalogWrite, ct);
        var r = await _db.Recipes.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (r is null) return null;
        var ids = r.Lines.Select(l => l.IngredientProductId).Append(r.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        products.TryGetValue(r.ProductId, out var output);

        var lines = r.Lines.Select(l =>
        {
            products.TryGetValue(l.IngredientProductId, out var p);
            // A deleted ingredient is priced at zero and shown as "(deleted product)", so the
            // batch cost leaves it out rather than failing.
            var unit = p?.CostPrice ?? 0m;
            return new RecipeIngredientView(l.IngredientProductId, p?.Sku ?? "?", p?.Name ?? "(deleted product)",
                p?.Unit ?? "", l.Quantity, unit, Math.Round(l.Quantity * unit, 4));
        }).ToList();
        // The batch cost is the sum of line costs already rounded to 4 places.
        var batch = lines.Sum(l => l.LineCost);
        return new RecipeView(r.Id, r.Name, r.ProductId, output?.Name ?? "?", output?.Sku ?? "?",
            r.YieldQuantity, r.Note, r.IsActive, lines, batch, UnitCostOf(batch, r.YieldQuantity),
            output?.SellingPrice ?? 0m, output?.CostPrice ?? 0m);
    }

    /// <summary>
    /// Each ingredient becomes one "SKU, quantity" line with at most four decimals, which is the
    /// text ParseIngredients accepts when the form is saved again.
    /// </summary>
    public async Task<RecipeEditModel?> GetForEditAsync(Guid id, CancellationToken ct = default)
    {
        var view = await GetAsync(id, ct);
        if (view is null) return null;
        return new RecipeEditModel
        {
            Id = view.Id, ProductSku = view.ProductSku, Name = view.Name,
            Yield = view.Yield, Note = view.Note, IsActive = view.IsActive,
            Ingredients = string.Join("\n", view.Ingredients.Select(i =>
                i.Sku + ", " + i.Quantity.ToString("0.####", CultureInfo.InvariantCulture))),
        };
    }

    /// <summary>
    /// One ingredient per line, "SKU, quantity" (a semicolon, a TAB or an equals
    /// sign works too, which covers what a spreadsheet pastes). It is parsed
    /// LENIENTLY about the separator on purpose.
    /// </summary>
    public static List<(string Sku, decimal Qty)> ParseIngredients(string text)
    {
        var rows = new List<(string, decimal)>();
        int n = 0;
        // Splitting on newline with trimmed entries also strips a trailing carriage return. The
        // counter n counts blank lines too, so error messages point at the line the user sees.
        foreach (var raw in (text ?? "").Split('\n', StringSplitOptions.TrimEntries))
        {
            n++;
            if (raw.Length == 0) continue;
            // The last separator on the line is the cut, so everything before it is the SKU.
            // Example: "FLOUR; 2.5" gives ("FLOUR", 2.5).
            var cut = raw.LastIndexOfAny(new[] { ',', ';', '\t', '=' });
            // No separator, or a separator as the first character, leaves no SKU to read.
            if (cut <= 0)
                throw new AppException($"Line {n}: write the SKU, then a comma, then the quantity (for example: FLOUR, 2.5).", 400);
            // Trailing separators are stripped from the SKU, so "FLOUR,, 2" still reads as FLOUR
            // with quantity 2.
            var sku = raw[..cut].Trim().TrimEnd(',', ';', '=');
            // The quantity is read with the invariant culture, so a point is the decimal mark.
            // Zero and negative quantities are rejected along with an empty SKU.
            if (sku.Length == 0 || !decimal.TryParse(raw[(cut + 1)..].Trim(),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                throw new AppException($"Line {n}: '{raw}' needs a SKU and a quantity above zero.", 400);
            rows.Add((sku, qty));
        }
        return rows;
    }

    /// <summary>
    /// A null Id creates a recipe and an Id replaces that recipe's name, yield, note, flag and all
    /// of its lines. Checks run in order: permission, feature, yield, name length, ingredients,
    /// then product lookups.
    /// </summary>
    public async Task<Guid> SaveAsync(RecipeEditModel m, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.CatalogWrite, ct);
        await RequireFeatureAsync(ct);
        if (m.Yield <= 0) throw new AppException("A batch must make more than zero.", 400);
        var name = (m.Name ?? "").Trim();
        if (name.Length is 0 or > 160) throw new AppException("Give the recipe a name (160 characters at most).", 400);

        var ingredients = ParseIngredients(m.Ingredients);
        if (ingredients.Count == 0) throw new AppException("Add at least one ingredient.", 400);

        // The ingredient SKUs and the output SKU are fetched in one query, and Find then matches
        // them ignoring case.
        var skus = ingredients.Select(i => i.Sku).Append(m.ProductSku.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var found = await _db.Products.AsNoTracking().Where(p => skus.Contains(p.Sku)).ToListAsync(ct);
        Product Find(string sku) => found.FirstOrDefault(p => string.Equals(p.Sku, sku.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new AppException($"No product with SKU '{sku}'.", 400);

        var output = Find(m.ProductSku);
        if (output.IsStyle)
            throw new AppException("A style is never sold: pick one of its size/colour variants as the finished product.", 400);

        // Repeated ingredients are merged by product. "FLOUR, 1" and "FLOUR, 0.5" become one line
        // of 1.5.
        var byProduct = new Dictionary<Guid, decimal>();
        foreach (var (sku, qty) in ingredients)
        {
            var p = Find(sku);
            if (p.Id == output.Id) throw new AppException("A product cannot be an ingredient of itself.", 400);
            if (p.IsStyle) throw new AppException($"{p.Name} is a style; use one of its variants.", 400);
            byProduct[p.Id] = byProduct.GetValueOrDefault(p.Id) + qty;
        }

        // Each finished product may have only one recipe. The Id filter lets a recipe being edited
        // keep its own product.
        var existing = await _db.Recipes.AsNoTracking().FirstOrDefaultAsync(r => r.ProductId == output.Id && r.Id != m.Id, ct);
        if (existing is not null)
            throw new AppException($"{output.Name} already has a recipe ('{existing.Name}'). Edit that one instead.", 400);

        Recipe recipe;
        if (m.Id is { } id)
        {
            // Loaded tracked with its lines. The old lines are removed and the collection cleared,
            // so the lines rebuilt below are the only ones left.
            recipe = await _db.Recipes.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Recipe");
            _db.RecipeLines.RemoveRange(recipe.Lines);
            recipe.Lines.Clear();
        }
        else
        {
            recipe = new Recipe { TenantId = _ctx.TenantId };
            _db.Recipes.Add(recipe);
        }
        recipe.ProductId = output.Id;
        recipe.Name = name;
        recipe.YieldQuantity = m.Yield;
        recipe.Note = string.IsNullOrWhiteSpace(m.Note) ? null : m.Note.Trim();
        recipe.IsActive = m.IsActive;
        recipe.UpdatedAtUtc = _clock.UtcNow;

        // One line per distinct ingredient product. The Contains check keeps a line from appearing
        // twice in the collection.
        foreach (var (pid, qty) in byProduct)
        {
            var line = new RecipeLine { RecipeId = recipe.Id, IngredientProductId = pid, Quantity = qty };
            _db.RecipeLines.Add(line);
            if (!recipe.Lines.Contains(line)) recipe.Lines.Add(line);
        }
        // The recipe, the removed lines and the new lines are committed in a single save.
        await _db.SaveChangesAsync(ct);
        return recipe.Id;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.CatalogWrite, ct);
        var r = await _db.Recipes.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Recipe");
        // Production already made against this recipe is a fact in the ledger and is
        // NOT undone: deleting the recipe orphans nothing (production rows carry their
        // own adjustment), it only stops the next batch.
        _db.RecipeLines.RemoveRange(r.Lines);
        // The lines are removed explicitly before the recipe itself.
        _db.Recipes.Remove(r);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Sets the product's cost price to what a batch has worked out to. The owner
    /// runs this; production never moves a product's cost price (a batch is allowed
    /// to cost differently from last week's batch, and must not rewrite history).
    /// </summary>
    public async Task<decimal> ApplyCostAsync(Guid id, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.CatalogWrite, ct);
        // The unit cost comes from GetAsync, so it uses current cost prices and counts deleted
        // ingredients as zero. The value applied is also returned.
        var view = await GetAsync(id, ct) ?? throw new NotFoundException("Recipe");
        // FirstAsync throws if the output product no longer exists.
        var product = await _db.Products.FirstAsync(x => x.Id == view.ProductId, ct);
        product.CostPrice = view.UnitCost;
        await _db.SaveChangesAsync(ct);
        return view.UnitCost;
    }

    /// <summary>
    /// Make food. Issues the ingredients and produces the finished product, as one
    /// auditable adjustment: the ledger then shows where the stock went and where it
    /// came from, which is what the owner wants when a number does not add up.
    ///
    /// Cost flows straight through: the finished product is posted at the roll-up of
    /// what was issued for it (per unit produced), so the value of the stock on hand
    /// is what it cost to make. The product's COST PRICE is unchanged until the owner
    /// chooses to apply it (<see cref="ApplyCostAsync"/>).
    /// </summary>
    public async Task<ProductionResult> ProduceAsync(Guid recipeId, Guid branchId, decimal batches, string? note,
        CancellationToken ct = default)
    {
        // Production asks for the stock adjustment permission, not the catalog one. Batches must
        // lie in the range (0, 10000].
        await _perms.RequireAsync(Permission.StockAdjust, ct);
        await RequireFeatureAsync(ct);
        if (batches <= 0 || batches > 10_000)
            throw new AppException("Batches must be above zero.", 400);

        var recipe = await _db.Recipes.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == recipeId, ct) ?? throw new NotFoundException("Recipe");
        // An inactive recipe can still be edited but cannot be produced.
        if (!recipe.IsActive) throw new AppException($"Recipe '{recipe.Name}' is switched off.", 400);

        var ids = recipe.Lines.Select(l => l.IngredientProductId).Append(recipe.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        var output = products.GetValueOrDefault(recipe.ProductId) ?? throw new NotFoundException("Product");
        if (output.TrackBatches)
            throw new AppException($"{output.Name} is batch-tracked; production of batch-tracked products is not supported yet. Receive it as a GRN.", 400);

        // What each ingredient holds at this branch TODAY. Production can never issue
        // stock-tracked ingredients the ledger does not show on hand.
        var onHand = (await _db.StockBalances.AsNoTracking()
                .Where(b => b.BranchId == branchId && ids.Contains(b.ProductId)).ToListAsync(ct))
            .GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.OnHand));

        var lines = new List<StockAdjustmentLineRequest>();
        decimal totalCost = 0m;
        foreach (var l in recipe.Lines)
        {
            var p = products.GetValueOrDefault(l.IngredientProductId)
                ?? throw new AppException("An ingredient product no longer exists.", 400);
            if (p.TrackBatches)
                throw new AppException($"{p.Name} is batch-tracked; batch-tracked ingredients are not supported in production yet.", 400);
            // Example: 2.5 flour per batch times 3 batches needs 7.5. With 6 on hand a
            // stock-tracked flour fails; an ingredient that does not track stock skips this check.
            var need = l.Quantity * batches;
            var have = onHand.GetValueOrDefault(p.Id);
            if (p.TrackStock && have < need)
                throw new AppException($"Not enough {p.Name} at this branch: need {need:0.####}, have {have:0.####}.", 400);
            totalCost += Math.Round(need * p.CostPrice, 4);
            // Each ingredient is issued as a negative quantity at its current cost price, and its
            // rounded cost adds to the batch total.
            lines.Add(new StockAdjustmentLineRequest(p.Id, -need, p.CostPrice));
        }

        // Example: a yield of 12 times 3 batches produces 36. An issued total of 12.00 then posts
        // the product at 0.3333 per unit.
        var produced = recipe.YieldQuantity * batches;
        var unitCost = UnitCostOf(totalCost, produced);
        lines.Add(new StockAdjustmentLineRequest(output.Id, produced, unitCost));

        // Every line goes into one adjustment with the Production reason. The description gives
        // the batch count and recipe name, followed by " - " and the note when one is given.
        var doc = await _adjustments.CreateAsync(new StockAdjustmentRequest(
            branchId, AdjustmentReason.Production, null,
            $"Production: {batches:0.##} x {recipe.Name}" + (string.IsNullOrWhiteSpace(note) ? "" : " - " + note.Trim()),
            lines), ct);

        // Returns the adjustment's id and document number with the produced quantity, unit cost
        // and total cost.
        return new ProductionResult(doc.Id, doc.DocumentNo, produced, unitCost, totalCost);
    }
}
