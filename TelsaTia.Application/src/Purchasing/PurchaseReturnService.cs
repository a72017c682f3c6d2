/*
 * Records supplier returns and lists past ones for display. PageAsync loads one page of returns
 * newest first, then fetches supplier names and delivery document numbers for just that page in
 * two lookups. CreateAsync checks the permission, the request and the chosen delivery, and builds
 * the return lines from catalogue products or the matching delivery lines. Inside one transaction
 * it then numbers the document, books the stock out through a stock adjustment and credits the
 * supplier's payable, and saves once at the end.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Application.Inventory;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Purchasing;

/// <summary>
/// Supplier returns. Stock goes back out through a StockAdjustment (ReturnToSupplier), and the
/// payable is credited through the PayablesService.
/// </summary>
public sealed class PurchaseReturnService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly DocumentNumberService _docs;
    private readonly StockAdjustmentService _adjustments;
    private readonly PayablesService _payables;
    private readonly PermissionService _perms;

    public PurchaseReturnService(IAppDbContext db, ICurrentContext ctx, IClock clock,
        DocumentNumberService docs, StockAdjustmentService adjustments, PayablesService payables,
        PermissionService perms)
    {
        _db = db; _ctx = ctx; _clock = clock; _docs = docs;
        _adjustments = adjustments; _payables = payables; _perms = perms;
    }

    /// <summary>
    /// Returns only the first page, capped at 200 rows, with no total.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseReturnRow>> ListAsync(Guid? supplierId, CancellationToken ct = default)
        => (await PageAsync(supplierId, 1, 200, ct)).Items;

    public async Task<PagedResult<PurchaseReturnRow>> PageAsync(Guid? supplierId, int page, int pageSize, CancellationToken ct = default)
    {
        // Page numbers below 1 become 1, so the skip is never negative.
        page = Math.Max(1, page);

        var q = _db.PurchaseReturns.AsNoTracking().AsQueryable();
        if (supplierId is Guid sid) q = q.Where(r => r.SupplierId == sid);

        // The count covers the whole filtered set before paging, so the result can report the full
        // total.
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(r => r.CreatedAtUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        var sids = rows.Select(r => r.SupplierId).Distinct().ToList();
        // Query filters are bypassed so that a supplier they would hide still gets its name shown,
        // while the tenant is still matched explicitly.
        var suppliers = await _db.Suppliers.AsNoTracking().IgnoreQueryFilters()
            .Where(s => s.TenantId == _ctx.TenantId && sids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var gids = rows.Where(r => r.GoodsReceiptId.HasValue).Select(r => r.GoodsReceiptId!.Value).ToList();
        var grns = await _db.GoodsReceipts.AsNoTracking()
            .Where(g => gids.Contains(g.Id))
            .ToDictionaryAsync(g => g.Id, g => g.DocumentNo, ct);

        // A supplier that is not found shows as "?", and a return without a delivery, or with one
        // that is not found, gets a null delivery number.
        var items = rows.Select(r => new PurchaseReturnRow(r.Id, r.DocumentNo, r.ReturnDate,
            suppliers.GetValueOrDefault(r.SupplierId, "?"),
            r.GoodsReceiptId is Guid gid ? grns.GetValueOrDefault(gid) : null, r.Total, r.Reason)).ToList();

        return new PagedResult<PurchaseReturnRow>(items, page, pageSize, total);
    }

    public Task<PurchaseReturn?> GetAsync(Guid id, CancellationToken ct = default)
        => _db.PurchaseReturns.AsNoTracking().Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == id, ct);

    public async Task<PurchaseReturn> CreateAsync(PurchaseReturnRequest r, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.ReturnsProcess, ct);

        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new AppException("Give a reason for the return.");

        // Lines with zero or negative quantity are dropped silently, and an error is raised only
        // if none remain.
        var lines = r.Lines.Where(l => l.Quantity > 0).ToList();
        if (lines.Count == 0) throw new AppException("Enter a quantity for at least one item.");

        var supplier = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == r.SupplierId, ct)
            ?? throw new NotFoundException("Supplier");
        var branch = await _db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == r.BranchId, ct)
            ?? throw new NotFoundException("Branch");

        GoodsReceipt? grn = null;
        if (r.GoodsReceiptId is Guid gid)
        {
            // The delivery is loaded with change tracking on, so the ReturnedQuantity increases
            // below are written by the final SaveChangesAsync.
            grn = await _db.GoodsReceipts.Include(g => g.Lines).FirstOrDefaultAsync(g => g.Id == gid, ct)
                ?? throw new NotFoundException("GRN");
            if (grn.Status != GrnStatus.Received) throw new AppException("That GRN was voided.");
            if (grn.SupplierId != supplier.Id)
                throw new AppException("The GRN is from a different supplier.");
        }

        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        var doc = new PurchaseReturn
        {
            TenantId = _ctx.TenantId, BranchId = branch.Id, SupplierId = supplier.Id,
            GoodsReceiptId = grn?.Id, ReturnDate = r.ReturnDate, Reason = r.Reason.Trim(),
            Status = PurchaseReturnStatus.Posted, CreatedById = _ctx.UserId, CreatedAtUtc = _clock.UtcNow,
        };

        var n = 0;
        foreach (var l in lines)
        {
            if (!products.TryGetValue(l.ProductId, out var p)) throw new NotFoundException("Product");
            Quantities.Check(p, l.Quantity, allowZero: false);

            // The caller's unit cost wins, and otherwise the product's current cost price is used.
            var unitCost = l.UnitCost ?? p.CostPrice;
            var batchId = l.BatchId;

            // Back to the specific line the goods came in on — cost, batch and any free goods.
            if (l.GoodsReceiptLineId is Guid glId)
            {
                // If no delivery was selected, grn is null, so any line that names a delivery line
                // is rejected here.
                var gl = grn?.Lines.FirstOrDefault(x => x.Id == glId)
                    ?? throw new AppException("A line does not belong to the selected GRN.");
                // Example: 10 received plus 2 free minus 3 already returned leaves 9, so a request
                // for 10 fails.
                var returnable = gl.Quantity + gl.FreeQuantity - gl.ReturnedQuantity;
                if (l.Quantity > returnable)
                    throw new AppException($"{gl.Description}: only {returnable:0.###} left to return from {grn!.DocumentNo}.");

                gl.ReturnedQuantity += l.Quantity;
                // When the line comes from a delivery, the delivery line's effective cost replaces
                // the product cost, and its batch fills in a missing batch.
                unitCost = l.UnitCost ?? gl.EffectiveUnitCost;
                batchId ??= gl.BatchId;
            }

            if (p.TrackBatches && batchId is null)
                throw new AppException($"{p.Name} is batch-tracked: choose the batch being returned.");

            // LineNo counts 1, 2, 3 and so on over the kept lines only, in request order.
            doc.Lines.Add(new PurchaseReturnLine
            {
                PurchaseReturnId = doc.Id, LineNo = ++n,
                ProductId = p.Id, BatchId = batchId,
                GoodsReceiptLineId = l.GoodsReceiptLineId,
                Description = p.Name, Quantity = l.Quantity,
                UnitCost = unitCost, LineTotal = Money.Round(l.Quantity * unitCost),
            });
        }

        // The total is the sum of the rounded line totals, not a rounding of the unrounded sum.
        doc.Total = doc.Lines.Sum(l => l.LineTotal);

        // Numbering, the stock adjustment, the payable credit and the save all share this
        // transaction, so a failure in any of them commits none of them.
        await using var tx = await _db.BeginTransactionAsync(ct);

        // The stock goes out through a ReturnToSupplier adjustment.
        doc.DocumentNo = await _docs.NextAsync($"{branch.Id:N}:PRT", $"PRT-{branch.Code}", ct);

        _db.PurchaseReturns.Add(doc);

        // Each return line becomes an adjustment line with the same quantity, cost and batch, and
        // the adjustment is linked to the supplier and to this return.
        var adj = await _adjustments.CreateAsync(new StockAdjustmentRequest(
            branch.Id, AdjustmentReason.ReturnToSupplier, doc.DocumentNo,
            $"Return to {supplier.Name}: {doc.Reason}",
            doc.Lines.Select(l => new StockAdjustmentLineRequest(
                l.ProductId, l.Quantity, l.UnitCost, null, null, l.BatchId)).ToList(),
            supplier.Id, doc.Id), ct);

        doc.StockAdjustmentId = adj.Id;

        // The debit note against the supplier's payable.
        await _payables.OnReturnPostedAsync(doc, ct);

        // Saving comes before the commit, so the return, the delivery line counts and the related
        // postings persist together.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return doc;
    }
}
