/*
 * Builds count sheets, posts physical counts and reads past counts back for one branch at a time.
 * SheetAsync lists active, stock-tracked products with their branch balances and batch costs.
 * PostAsync reloads those balances when the count is posted and freezes them on each line. It
 * gathers every non-zero difference into a single stock adjustment, created before the count
 * itself is added and saved. ListAsync and LinesAsync load stored counts and resolve branch, user,
 * product, batch and adjustment names through separate dictionary lookups, with fallbacks for
 * missing entries.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

/// <summary>
/// Stock take (physical count): a full inventory count of one branch, entered against a generated
/// count sheet. The count freezes the expected quantities at the moment it is posted
/// (<see cref="StockTakeLine.SystemQty"/>).
///
/// Variances are applied as a stock adjustment via <see cref="StockAdjustmentService.CreateAsync"/>,
/// which owns the balance write.
/// </summary>
public sealed class StockTakeService
{
    private readonly IAppDbContext db;
    private readonly ICurrentContext ctx;
    private readonly IClock clock;
    private readonly PermissionService perms;
    private readonly DocumentNumberService docs;
    private readonly StockAdjustmentService adjustments;

    public StockTakeService(IAppDbContext db, ICurrentContext ctx, IClock clock, PermissionService perms, DocumentNumberService docs, StockAdjustmentService adjustments)
    {
        this.db = db;
        this.ctx = ctx;
        this.clock = clock;
        this.perms = perms;
        this.docs = docs;
        this.adjustments = adjustments;
    }

    // ---------- generate count sheet -----------------------------------------------------------

    public async Task<IReadOnlyList<StockTakeSheetRow>> SheetAsync(Guid branchId, Guid? categoryId, string? search, CancellationToken ct = default)
    {
        // Checked before any query is built, here and in PostAsync.
        await perms.RequireAsync(Permission.StockCount, ct);

        // Inactive products and products that do not track stock never reach the sheet.
        IQueryable<Product> q = db.Products.AsNoTracking().Where(p => p.IsActive && p.TrackStock);
        if (categoryId is { } cat)
        {
            q = q.Where(p => p.CategoryId == cat);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The name matches anywhere, but the SKU only as a prefix: a search for "AB" finds SKU
            // "AB12" but not "XAB1".
            q = q.Where(p => EF.Functions.Like(p.Name.ToLower(), $"%{search.ToLower()}%") || EF.Functions.Like(p.Sku, $"{search}%"));
        }
        List<Product> products = await q.ToListAsync(ct);
        List<Guid> productIds = products.Select(p => p.Id).ToList();

        // Balances for every listed product are loaded in one query; productIds is materialised so
        // Contains can be sent to the database as a set.
        List<StockBalance> balances = await db.StockBalances.AsNoTracking()
            .Where(b => b.BranchId == branchId && productIds.Contains(b.ProductId))
            .ToListAsync(ct);

        // Guid.Empty marks a product-level balance with no batch, so those are left out of the
        // batch lookup.
        List<Guid> batchIds = balances.Where(b => b.BatchId != Guid.Empty).Select(b => b.BatchId).Distinct().ToList();
        Dictionary<Guid, Batch> batches = await db.Batches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, ct);

        List<StockTakeSheetRow> rows = [];
        foreach (Product p in products)
        {
            // Filtered in memory from the balances already loaded, with no query per product.
            List<StockBalance> mine = balances.Where(b => b.ProductId == p.Id).ToList();

            // A batch-tracked product with no balance carrying a real batch gets no row at all,
            // and its Guid.Empty balance is ignored.
            if (p.TrackBatches)
            {
                // One sheet row per batch balance, so each batch gets its own counted figure.
                foreach (StockBalance b in mine.Where(x => x.BatchId != Guid.Empty))
                {
                    // A missing batch leaves batch null, so the row gets no batch number and falls
                    // back to the product cost.
                    batches.TryGetValue(b.BatchId, out Batch? batch);
                    // The batch cost is used only when it is above zero: a batch cost of 0 with a
                    // product cost of 4.50 shows 4.50.
                    rows.Add(new StockTakeSheetRow(
                        p.Id, p.Sku, p.Name, b.BatchId, batch?.BatchNo,
                        b.OnHand,
                        batch?.CostPrice is > 0 ? batch.CostPrice : p.CostPrice,
                        p.AllowDecimalQty));
                }
            }
            else
            {
                // Without a product-level balance the product still appears, with an expected
                // quantity of 0.
                decimal onHand = mine.FirstOrDefault(b => b.BatchId == Guid.Empty)?.OnHand ?? 0m;
                rows.Add(new StockTakeSheetRow(p.Id, p.Sku, p.Name, null, null, onHand, p.CostPrice, p.AllowDecimalQty));
            }
        }

        // Non-batch rows have a null BatchNo, so within one name they sort by BatchNo using its
        // default ordering.
        return rows.OrderBy(r => r.Name).ThenBy(r => r.BatchNo).ToList();
    }

    // ---------- post count ----------------------------------------------------------------------

    /// <summary>
    /// Posts a completed count: snapshots every row, and posts any variances as one stock adjustment.
    /// </summary>
    public async Task<StockTake> PostAsync(StockTakeRequest req, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.StockCount, ct);

        // An empty request is rejected with status 400 before any data is read.
        if (req.Lines.Count == 0)
        {
            throw new AppException("Nothing was counted.", 400);
        }

        // The branch must exist, and its Code becomes part of the document number prefix.
        Branch branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == req.BranchId, ct)
            ?? throw new NotFoundException("Branch");

        // One product can arrive on several lines, one per batch, so the ids are de-duplicated for
        // the query.
        List<Guid> ids = req.Lines.Select(l => l.ProductId).Distinct().ToList();
        Dictionary<Guid, Product> products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // Balances are read again here, not taken from the request, so each SystemQty reflects
        // this query.
        List<StockBalance> balances = await db.StockBalances.AsNoTracking()
            .Where(b => b.BranchId == req.BranchId && ids.Contains(b.ProductId))
            .ToListAsync(ct);

        // The cost each variance is valued at: the batch's cost, else the product's.
        List<Guid> batchIds = req.Lines.Where(l => l.BatchId is not null).Select(l => l.BatchId!.Value).Distinct().ToList();
        Dictionary<Guid, Batch> batches = await db.Batches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, ct);

        var st = new StockTake
        {
            TenantId = ctx.TenantId,
            BranchId = branch.Id,
            Kind = req.Kind,
            Note = req.Note,
            CreatedById = ctx.UserId,
            OccurredAtUtc = clock.UtcNow,
        };

        var adjLines = new List<StockAdjustmentLineRequest>();
        decimal varianceValue = 0m;
        int varianceCount = 0;
        var seenKeys = new HashSet<(Guid, Guid)>();

        foreach (StockTakeLineRequest l in req.Lines)
        {
            // An unknown product throws before any document number or adjustment is created.
            if (!products.TryGetValue(l.ProductId, out Product? p))
            {
                throw new NotFoundException("Product");
            }
            // Zero is allowed: it records that none were found, and the variance becomes minus the
            // expected quantity.
            if (l.CountedQty < 0)
            {
                throw new AppException($"Counted quantity for {p.Name} cannot be negative.", 400);
            }
            // For whole-unit products the count must equal its truncation: 3.0 passes, 2.5 is
            // rejected.
            if (!p.AllowDecimalQty && l.CountedQty != decimal.Truncate(l.CountedQty))
            {
                throw new AppException($"{p.Name} is counted in whole {p.Unit}; {l.CountedQty} is not allowed.", 400);
            }

            // The balance the count will adjust — frozen onto the count line for the record.
            decimal expected = seenKeys.Add((l.ProductId, l.BatchId ?? Guid.Empty))
                ? balances.FirstOrDefault(b => b.ProductId == l.ProductId && b.BatchId == (l.BatchId ?? Guid.Empty))?.OnHand ?? 0m
                : 0m;

            // This uses the same cost rule as the sheet. A line without a batch looks up the
            // Guid.Empty balance above.
            decimal unitCost = l.BatchId is { } bid && batches.TryGetValue(bid, out Batch? batch) && batch.CostPrice > 0
                ? batch.CostPrice
                : p.CostPrice;

            // Counted minus expected: expected 10 and counted 7 give -3, which becomes the
            // adjustment quantity.
            decimal variance = Money.Round(l.CountedQty - expected);

            // Every line is recorded, including those with no difference. A product and batch sent
            // twice produce two lines; only the first is compared with the balance, later ones with 0.
            st.Lines.Add(new StockTakeLine
            {
                StockTakeId = st.Id,
                ProductId = p.Id,
                BatchId = l.BatchId,
                SystemQty = expected,
                CountedQty = l.CountedQty,
                UnitCost = unitCost,
            });

            // Only non-zero differences reach the adjustment. For example, -3 at a unit cost of 2
            // adds -6 to varianceValue.
            if (variance != 0m)
            {
                varianceCount++;
                varianceValue += variance * unitCost;
                adjLines.Add(new StockAdjustmentLineRequest(p.Id, variance, unitCost, null, null, l.BatchId));
            }
        }

        // The total value is rounded once, after all the lines are summed.
        st.LineCount = st.Lines.Count;
        st.VarianceLineCount = varianceCount;
        st.VarianceValue = Money.Round(varianceValue);

        // Document number before the adjustment, so the adjustment can refer to it.
        st.DocumentNo = await docs.NextAsync($"{branch.Id:N}:STK", "STK-" + branch.Code, ct);

        // When every count matches, no adjustment is created and StockAdjustmentId stays unset.
        if (adjLines.Count > 0)
        {
            StockAdjustment adj = await adjustments.CreateAsync(new StockAdjustmentRequest(
                branch.Id, AdjustmentReason.StockCount, "Stock take " + st.DocumentNo, req.Note, adjLines), ct);
            st.StockAdjustmentId = adj.Id;
        }

        // The count is added only after CreateAsync returns, so a failure there throws before this
        // SaveChangesAsync is reached.
        db.StockTakes.Add(st);
        await db.SaveChangesAsync(ct);
        return st;
    }

    // ---------- reading back ---------------------------------------------------------------------

    public async Task<IReadOnlyList<StockTakeRow>> ListAsync(Guid? branchId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // The local day bounds are shifted to UTC, and the exclusive end is the day after `to`.
        // With an offset of +3h and from = to = day D, the range runs from D-1 21:00 to D 21:00
        // UTC.
        DateTime f = DateTime.SpecifyKind(from.ToDateTime(default) - ReportService.LocalOffset, DateTimeKind.Utc);
        DateTime t = DateTime.SpecifyKind(to.AddDays(1).ToDateTime(default) - ReportService.LocalOffset, DateTimeKind.Utc);

        IQueryable<StockTake> q = db.StockTakes.AsNoTracking()
            .Where(s => s.OccurredAtUtc >= f && s.OccurredAtUtc < t);
        if (branchId is { } b)
        {
            q = q.Where(s => s.BranchId == b);
        }
        // Newest first, capped at 200 counts.
        List<StockTake> rows = await q.OrderByDescending(s => s.OccurredAtUtc).Take(200).ToListAsync(ct);

        // Every branch the context can see is loaded, not only the branches in rows.
        Dictionary<Guid, string> branches = await db.Branches.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        List<Guid> userIds = rows.Where(r => r.CreatedById is not null).Select(r => r.CreatedById!.Value).Distinct().ToList();
        // Query filters are bypassed so that creators hidden by them still resolve, while the
        // explicit TenantId condition keeps the lookup within the current tenant.
        Dictionary<Guid, string> users = await db.Users.AsNoTracking().IgnoreQueryFilters()
            .Where(u => u.TenantId == ctx.TenantId && userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        List<Guid> adjIds = rows.Where(r => r.StockAdjustmentId is not null).Select(r => r.StockAdjustmentId!.Value).ToList();
        Dictionary<Guid, string> adjNos = await db.StockAdjustments.AsNoTracking()
            .Where(a => adjIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.DocumentNo, ct);

        // A missing branch shows "?", while a missing user or adjustment number yields null.
        return rows.Select(s => new StockTakeRow(
            s.Id, s.DocumentNo, s.OccurredAtUtc, branches.GetValueOrDefault(s.BranchId, "?"), s.Kind, s.LineCount,
            s.VarianceLineCount, s.VarianceValue,
            s.CreatedById is { } u ? users.GetValueOrDefault(u) : null, s.Note,
            s.StockAdjustmentId is { } a ? adjNos.GetValueOrDefault(a) : null)).ToList();
    }

    /// <summary>The counted lines of one sheet, every counted row and its variance.</summary>
    public async Task<IReadOnlyList<StockTakeLineRow>> LinesAsync(Guid stockTakeId, CancellationToken ct = default)
    {
        // An unknown id simply returns an empty list.
        List<StockTakeLine> lines = await db.StockTakeLines.AsNoTracking()
            .Where(l => l.StockTakeId == stockTakeId)
            .ToListAsync(ct);

        List<Guid> ids = lines.Select(l => l.ProductId).Distinct().ToList();
        Dictionary<Guid, Product> products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        List<Guid> batchIds = lines.Where(l => l.BatchId is not null).Select(l => l.BatchId!.Value).Distinct().ToList();
        Dictionary<Guid, Batch> batches = await db.Batches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, ct);

        return lines
            .Select(l =>
            {
                // A product missing from the lookup shows "?" for both SKU and name. Variance is
                // read from the stored line, not recomputed here.
                products.TryGetValue(l.ProductId, out Product? p);
                string? batchNo = l.BatchId is { } bid && batches.TryGetValue(bid, out Batch? ba) ? ba.BatchNo : null;
                return new StockTakeLineRow(p?.Sku ?? "?", p?.Name ?? "?", batchNo, l.SystemQty, l.CountedQty, l.Variance, l.UnitCost);
            })
            .OrderBy(r => r.Name).ThenBy(r => r.BatchNo)
            .ToList();
    }
}
