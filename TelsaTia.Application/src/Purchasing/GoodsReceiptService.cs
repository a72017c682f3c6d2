/*
 * Records supplier goods receipts and the stock, cost, price and order changes they cause.
 * ListAsync pages receipts and works out each one's unpaid balance from non-reversed supplier
 * allocations. CreateAsync checks the request, builds the receipt and its lines, then in one
 * transaction numbers it, updates batches, average cost and selling prices, books quantities onto
 * the purchase order, posts a stock-in adjustment and can record a payment. VoidAsync refuses
 * receipts that have live allocations or returns, then in one transaction marks the receipt
 * voided, takes its quantities off the order and posts a negative adjustment. Nothing is committed
 * until SaveChangesAsync and CommitAsync at the end of each method.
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

public sealed class GoodsReceiptService(
    IAppDbContext db,
    ICurrentContext ctx,
    IClock clock,
    DocumentNumberService docs,
    StockAdjustmentService adjustments,
    PayablesService payables,
    PermissionService perms)
{
    // ------------------------------------------------------------------ list (+settlement)

    public async Task<PagedResult<GrnRow>> ListAsync(
        Guid? supplierId, DateOnly? from, DateOnly? to, string? q, int page, CancellationToken ct = default)
    {
        // A page below 1 is treated as page 1; pages are a fixed 50 rows, so page 3 skips 100 rows
        // and takes the next 50.
        page = Math.Max(1, page);

        var query = db.GoodsReceipts.AsNoTracking().AsQueryable();
        if (supplierId is { } sid) query = query.Where(g => g.SupplierId == sid);
        if (from is { } f) query = query.Where(g => g.ReceivedDate >= f);
        if (to is { } t) query = query.Where(g => g.ReceivedDate <= t);
        // The document number is compared with the upper-cased term, while the supplier invoice
        // number is compared with the term as typed.
        if (!string.IsNullOrWhiteSpace(q))
        {
            var term = q.Trim();
            query = query.Where(g => g.DocumentNo.Contains(term.ToUpper())
                                     || (g.SupplierInvoiceNo != null && g.SupplierInvoiceNo.Contains(term)));
        }

        // The count runs on the filtered query before paging, so the total covers every matching
        // receipt and not just this page.
        var total = await query.CountAsync(ct);
        var page0 = await query.OrderByDescending(g => g.CreatedAtUtc)
            .Skip((page - 1) * 50).Take(50).ToListAsync(ct);

        var sids = page0.Select(r => r.SupplierId).Distinct().ToList();
        // Query filters are bypassed so that suppliers they would hide still show by name, while
        // the explicit TenantId test keeps the lookup to the current tenant.
        var suppliers = await db.Suppliers.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.TenantId == ctx.TenantId && sids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        var branches = await db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Lookups only cover the ids on this page, so each extra query stays at most 50 ids wide.
        var poIds = page0.Where(r => r.PurchaseOrderId != null).Select(r => r.PurchaseOrderId!.Value).ToList();
        var pos = await db.PurchaseOrders.AsNoTracking().Where(p => poIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DocumentNo, ct);

        var grnIds = page0.Select(r => r.Id).ToList();
        var allocations = await db.SupplierAllocations.AsNoTracking()
            .Where(a => !a.IsReversed && grnIds.Contains(a.GoodsReceiptId))
            .ToListAsync(ct);
        // Non-reversed allocations are summed per receipt; a receipt of 1000 with allocations of
        // 300 and 200 shows 500 still owed.
        var settled = allocations
            .GroupBy(a => a.GoodsReceiptId)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));

        // Only completed receipts carry a balance; any other status shows 0, and a missing
        // supplier or branch name shows "?".
        var rows = page0.Select(g => new GrnRow(
            g.Id, g.DocumentNo, g.ReceivedDate,
            suppliers.GetValueOrDefault(g.SupplierId, "?"), g.SupplierInvoiceNo,
            branches.GetValueOrDefault(g.BranchId, "?"), g.GrandTotal,
            g.Status == GrnStatus.Completed ? g.GrandTotal - settled.GetValueOrDefault(g.Id) : 0m,
            g.PurchaseOrderId == null ? null : pos.GetValueOrDefault(g.PurchaseOrderId.Value),
            g.Status)).ToList();

        return new PagedResult<GrnRow>(rows, page, 50, total);
    }

    /// <summary>
    /// Lines are included in LineNo order, so callers get them in entry order.
    /// </summary>
    public Task<GoodsReceipt?> GetAsync(Guid id, CancellationToken ct = default) =>
        db.GoodsReceipts.AsNoTracking().Include(g => g.Lines.OrderBy(l => l.LineNo))
            .FirstOrDefaultAsync(g => g.Id == id, ct);

    // ------------------------------------------------------------------ create

    public async Task<GoodsReceipt> CreateAsync(GrnRequest r, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.PurchaseVoid, ct);

        // The request must have at least one line before any lookups run.
        if (r.Lines.Count == 0) throw new AppException("Add at least one item.");

        // ---- prerequisites --------------------------------------------------
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == r.SupplierId, ct)
                       ?? throw new NotFoundException("Supplier");
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == r.BranchId, ct)
                     ?? throw new NotFoundException("Branch");

        // Only completed receipts block a repeated supplier invoice number, so the number of a
        // voided receipt can be entered again; the stored value is trimmed, so the check compares
        // the trimmed input.
        if (!string.IsNullOrWhiteSpace(r.SupplierInvoiceNo) && await db.GoodsReceipts.AnyAsync(g =>
                g.SupplierId == r.SupplierId
                && g.SupplierInvoiceNo == r.SupplierInvoiceNo!.Trim()
                && g.Status == GrnStatus.Completed, ct))
        {
            throw new AppException($"Supplier invoice {r.SupplierInvoiceNo} was already received from {supplier.Name}.");
        }

        PurchaseOrder? po = null;
        // The order is loaded tracked with its lines because its received quantities and status
        // are changed further down and saved with the receipt.
        if (r.PurchaseOrderId is { } poId)
        {
            po = await db.PurchaseOrders.Include(p => p.Lines).FirstOrDefaultAsync(p => p.Id == poId, ct)
                 ?? throw new NotFoundException("Purchase order");
            if (po.Status is not (PurchaseOrderStatus.Approved or PurchaseOrderStatus.PartiallyReceived))
                throw new AppException($"Order {po.DocumentNo} is {po.Status}; only approved orders can be received.");
            if (po.SupplierId != r.SupplierId) throw new AppException("The order is for a different supplier.");
        }

        // ---- products -------------------------------------------------------
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Products are tracked, not read with AsNoTracking, because their cost price, selling
        // price and MRP are changed below and saved with the receipt.
        var products = await db.Products.Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // ---- header ---------------------------------------------------------
        var grn = new GoodsReceipt
        {
            TenantId = ctx.TenantId,
            BranchId = branch.Id,
            SupplierId = supplier.Id,
            PurchaseOrderId = po?.Id,
            SupplierInvoiceNo = r.SupplierInvoiceNo?.Trim(),
            SupplierInvoiceDate = r.SupplierInvoiceDate,
            ReceivedDate = r.ReceivedDate,
            DueDate = (r.SupplierInvoiceDate ?? r.ReceivedDate).AddDays(supplier.PaymentTermsDays),
            Note = r.Note?.Trim(),
            BillDiscountPercent = r.BillDiscountPercent is > 0 ? r.BillDiscountPercent : null,
            BillDiscount = r.BillDiscountPercent is > 0 ? 0 : r.BillDiscountAmount ?? 0,
            TaxAmount = r.TaxAmount,
            OtherCharges = r.OtherCharges,
            Status = GrnStatus.Completed,
            CreatedById = ctx.UserId,
            CreatedAtUtc = clock.UtcNow
        };

        // Every line is checked before anything is written; the first bad line aborts the whole
        // request.
        var n = 0;
        foreach (var ln in r.Lines)
        {
            if (!products.TryGetValue(ln.ProductId, out var p)) throw new NotFoundException("Product");
            Quantities.Check(p, ln.Quantity, ln.FreeQuantity > 0);       // zero is allowed when free stock comes
            Quantities.Check(p, ln.FreeQuantity, allowZero: true);
            if (p.TrackBatches && string.IsNullOrWhiteSpace(ln.BatchNo))
                throw new AppException($"{p.Name} is batch-tracked: enter a batch number.");

            // The line MRP falls back to the product MRP; a positive selling price above a
            // positive MRP is refused, for example 120 against MRP 100.
            var mrp = ln.Mrp ?? p.Mrp;
            if (ln.SellingPrice is { } sp && sp > 0 && mrp is > 0 && sp > mrp)
                throw new AppException($"{p.Name}: selling price {sp:0.00} is above MRP {mrp:0.00}.");

            // A referenced order line must be on the selected order and be for the same product,
            // otherwise the line is refused.
            if (ln.PurchaseOrderLineId is { } polId && (po is null || po.Lines.All(x => x.Id != polId || x.ProductId != p.Id)))
                throw new AppException("A line does not belong to the selected purchase order.");

            grn.Lines.Add(new GoodsReceiptLine
            {
                GoodsReceiptId = grn.Id,
                LineNo = ++n,
                ProductId = p.Id,
                PurchaseOrderLineId = ln.PurchaseOrderLineId,
                Description = p.Name,
                Quantity = ln.Quantity,
                FreeQuantity = ln.FreeQuantity,
                UnitCost = ln.UnitCost,
                DiscountAmount = Money.Round(ln.Discount),
                BatchNo = string.IsNullOrWhiteSpace(ln.BatchNo) ? null : ln.BatchNo.Trim(),
                ExpiryDate = ln.ExpiryDate,
                SellingPrice = ln.SellingPrice,
                Mrp = ln.Mrp
            });
        }

        // Recalculate works out the receipt totals; a domain error from it comes back to the
        // caller as an AppException with the same message.
        try { grn.Recalculate(); }
        catch (DomainException ex) { throw new AppException(ex.Message); }

        // ---- one transaction: stock batches first (so we have batch ids) ----
        await using var tx = await db.BeginTransactionAsync(ct);

        // ---- document number -----------------------------------------------
        grn.DocumentNo = await docs.NextAsync($"{branch.Id:N}:GRN", $"GRN-{branch.Code}", ct);

        // On-hand is summed over every balance row for each product, with no branch filter, and is
        // kept in a dictionary that is updated line by line.
        var balances = await db.StockBalances.AsNoTracking().Where(b => ids.Contains(b.ProductId)).ToListAsync(ct);
        var onHand = balances.GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.OnHand));

        foreach (var line in grn.Lines)
        {
            var p = products[line.ProductId];
            Batch? batch = null;
            if (p.TrackBatches && line.BatchNo is not null)
            {
                // The Local set is searched first so that two lines with the same batch number in
                // one receipt share the batch added for the first line and do not add it twice.
                batch = db.Batches.Local.FirstOrDefault(b => b.ProductId == p.Id && b.BatchNo == line.BatchNo)
                        ?? await db.Batches.FirstOrDefaultAsync(b => b.ProductId == p.Id && b.BatchNo == line.BatchNo, ct);
                if (batch is null)
                {
                    batch = new Batch { TenantId = ctx.TenantId, ProductId = p.Id, BatchNo = line.BatchNo };
                    db.Batches.Add(batch);
                }
                // Expiry, MRP and selling price keep the batch's existing values when the line
                // leaves them empty; cost is always replaced by the line's effective unit cost.
                batch.ExpiryDate = line.ExpiryDate ?? batch.ExpiryDate;
                batch.CostPrice = line.EffectiveUnitCost;
                batch.Mrp = line.Mrp ?? batch.Mrp ?? p.Mrp;
                batch.SellingPrice = line.SellingPrice ?? batch.SellingPrice;
                line.BatchId = batch.Id;
            }

            // weighted-average cost across ALL stock (free goods too)
            var received = line.Quantity + line.FreeQuantity;
            // Negative on-hand counts as zero. With 10 on hand at 5.00 and 20 received at 8.00,
            // the new cost is (50 + 160) / 30 = 7.00, rounded to 4 places; with nothing on hand or
            // no cost yet, the line cost is taken as it is.
            var prior = Math.Max(0, onHand.GetValueOrDefault(p.Id));
            if (received > 0 && p.Kind == ProductKind.Stocked)
                p.CostPrice = prior == 0 || p.CostPrice <= 0
                    ? line.EffectiveUnitCost
                    : Math.Round((prior * p.CostPrice + received * line.EffectiveUnitCost) / (prior + received), 4);
            // Writing the new on-hand back means a later line for the same product averages
            // against stock that includes this line.
            onHand[p.Id] = prior + received;

            // price bookkeeping
            if (!p.TrackBatches && line.SellingPrice is { } price && price != p.SellingPrice
                && r.PriceMode != PriceUpdateMode.KeepExisting)
            {
                // In archive mode the old price is saved as a labelled extra price unless an
                // active price with the same amount already exists, so the product keeps selling
                // at both prices.
                if (r.PriceMode == PriceUpdateMode.ArchiveOldPrice && p.SellingPrice > 0
                    && !await db.ProductPrices.AnyAsync(x => x.ProductId == p.Id && x.Price == p.SellingPrice && x.IsActive, ct))
                {
                    db.ProductPrices.Add(new ProductPrice
                    {
                        TenantId = ctx.TenantId, ProductId = p.Id,
                        Label = $"Old price {p.SellingPrice:0.00}", Price = p.SellingPrice, Mrp = p.Mrp
                    });
                }
                // The selling price and, if given, the MRP are updated only for products without
                // batch tracking and only when the line price differs and the mode is not
                // KeepExisting.
                p.SellingPrice = price;
                if (line.Mrp is { } mrpNow) p.Mrp = mrpNow;
            }
        }

        // ---- close the loop on the order -----------------------------------
        if (po is not null)
        {
            // Received and free quantities are added to the linked order lines; RefreshStatus then
            // sets the order status from the new totals.
            foreach (var line in grn.Lines.Where(l => l.PurchaseOrderLineId is not null))
            {
                var pol = po.Lines.First(x => x.Id == line.PurchaseOrderLineId);
                pol.ReceivedQuantity += line.Quantity;
                pol.ReceivedFree += line.FreeQuantity;
            }
            po.RefreshStatus();
        }

        // The receipt is added only after its lines, batch ids and totals are set.
        db.GoodsReceipts.Add(grn);

        // ---- stock IN (ledger entry per batch) -----------------------------
        var adj = await adjustments.CreateAsync(new StockAdjustmentRequest(
                branch.Id, AdjustmentReason.GoodsReceipt, grn.DocumentNo,
                $"GRN from {supplier.Name}{(grn.SupplierInvoiceNo is null ? "" : $" inv {grn.SupplierInvoiceNo}")}",
                grn.Lines.Where(l => l.Quantity + l.FreeQuantity > 0).Select(l =>
                    new StockAdjustmentLineRequest(l.ProductId, l.Quantity + l.FreeQuantity,
                        l.EffectiveUnitCost, l.BatchNo, l.ExpiryDate, l.BatchId)).ToList(),
                SupplierId: supplier.Id, SourceDocumentId: grn.Id),
            ct);
        // The receipt keeps the id of the adjustment that brought its stock in.
        grn.StockAdjustmentId = adj.Id;

        // ---- paid at the counter -------------------------------------------
        if (r.PaidNow > 0)
        {
            // A payment larger than the grand total throws before commit, so disposing the
            // transaction rolls back the whole receipt.
            if (r.PaidNow > grn.GrandTotal) throw new AppException("Paid now is more than the GRN total.");
            // The payment is allocated in full to this receipt, which lowers the balance ListAsync
            // shows for it.
            await payables.PayAsync(new SupplierPaymentRequest(
                    supplier.Id, branch.Id, r.ReceivedDate, r.PaidMethod, r.PaidNow, r.PaidReference, null,
                    $"Paid on receipt {grn.DocumentNo}", false,
                    [new GrnAllocationInput(grn.Id, r.PaidNow)]),
                ct);
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return grn;
    }

    // ------------------------------------------------------------------ void

    public async Task VoidAsync(Guid id, string reason, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.PurchaseVoid, ct);

        var grn = await db.GoodsReceipts.Include(g => g.Lines).FirstOrDefaultAsync(g => g.Id == id, ct)
                  ?? throw new NotFoundException("GRN");
        // A receipt can be voided only while completed, with no live payments or set-offs, no
        // returned goods and a non-blank reason.
        if (grn.Status != GrnStatus.Completed) throw new AppException("This GRN is already voided.");
        if (await db.SupplierAllocations.AnyAsync(a => a.GoodsReceiptId == id && !a.IsReversed, ct))
            throw new AppException("Reverse the payments / set-offs on this GRN first.");
        if (grn.Lines.Any(l => l.ReturnedQuantity > 0))
            throw new AppException("Goods from this GRN were returned; it cannot be voided.");
        if (string.IsNullOrWhiteSpace(reason)) throw new AppException("Give a reason.");

        await using var tx = await db.BeginTransactionAsync(ct);

        grn.Status = GrnStatus.Voided;
        // Trimming spaces and bars removes the separator when there was no note, so an empty note
        // with reason "damaged" becomes "VOID: damaged".
        grn.Note = (grn.Note + " | VOID: " + reason.Trim()).Trim(' ', '|');

        // un-book any purchase order
        if (grn.PurchaseOrderId is { } poId)
        {
            // FirstAsync throws if the linked order cannot be found, which stops the void before
            // anything is saved.
            var po = await db.PurchaseOrders.Include(p => p.Lines).FirstAsync(p => p.Id == poId, ct);
            foreach (var l in grn.Lines.Where(l => l.PurchaseOrderLineId is not null))
            {
                var pol = po.Lines.First(x => x.Id == l.PurchaseOrderLineId);
                pol.ReceivedQuantity -= l.Quantity;
                pol.ReceivedFree -= l.FreeQuantity;
            }
            // A received or partly received order is set back to Approved, and RefreshStatus then
            // runs on the reduced quantities.
            if (po.Status is PurchaseOrderStatus.PartiallyReceived or PurchaseOrderStatus.Received) po.Status = PurchaseOrderStatus.Approved;
            po.RefreshStatus();
        }

        // remove the stock that came in
        await adjustments.CreateAsync(new StockAdjustmentRequest(
                grn.BranchId, AdjustmentReason.OpeningReversal, grn.DocumentNo, $"Void of {grn.DocumentNo}",
                grn.Lines.Where(l => l.Quantity + l.FreeQuantity > 0).Select(l =>
                    new StockAdjustmentLineRequest(l.ProductId, -(l.Quantity + l.FreeQuantity),
                        l.EffectiveUnitCost, null, null, l.BatchId)).ToList(),
                SupplierId: grn.SupplierId, SourceDocumentId: grn.Id),
            ct);

        // Status, note, order quantities and the stock reversal are saved together and committed
        // as one transaction.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
}
