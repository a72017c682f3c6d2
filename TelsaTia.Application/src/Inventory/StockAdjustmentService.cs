/*
 * Records a stock adjustment for one branch and posts it to the stock ledger. CreateAsync checks
 * the request, the branch, the products and the supplier. It then turns each request line into a
 * signed adjustment line, resolving or creating a batch where needed. Next it numbers the document
 * and calls PostAsync, which turns the lines into ledger movements. The outbox event, the save and
 * the commit come last, inside the transaction opened before the lines are built.
 */
using TelsaTia.Application.Common;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Contracts;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

public sealed class StockAdjustmentService(
    IAppDbContext db, ICurrentContext ctx, IClock clock, PosHostOptions host,
    StockLedger ledger, DocumentNumberService docs, IOutbox outbox)
{
    /// <summary>Create a posted adjustment against the requested branch.</summary>
    public async Task<StockAdjustment> CreateAsync(
        StockAdjustmentRequest req, CancellationToken ct = default)
    {
        if (req.Lines.Count == 0) throw new AppException("Add at least one line.", 400);
        var branch = await db.Branches.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == req.BranchId, ct)
            ?? throw new NotFoundException("Branch");
        // The branch is looked up first, so an unknown branch reports NotFound even on a till,
        // before this own-branch check runs.
        if (!host.IsCloud && ctx.BranchId != req.BranchId)
            throw new AppException("A till can only adjust its own branch.", 400);

        // Duplicate product ids collapse to one query key; a line whose product is absent from the
        // result fails later, inside the loop.
        var productIds = req.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        if (req.SupplierId is { } supplierId
            && !await db.Suppliers.AnyAsync(s => s.Id == supplierId, ct))
            throw new NotFoundException("Supplier");

        var adj = new StockAdjustment
        {
            TenantId = ctx.TenantId,
            BranchId = req.BranchId,
            TerminalId = ctx.TerminalId,
            Reason = req.Reason,
            SupplierId = req.SupplierId,
            SupplierRef = req.SupplierRef,
            SourceDocumentId = req.SourceDocumentId,
            Note = req.Note,
            CreatedById = ctx.UserId,
            OccurredAtUtc = clock.UtcNow,
        };

        // Anything thrown from here until CommitAsync leaves the transaction uncommitted,
        // including a validation failure on a later line.
        await using var tx = await db.BeginTransactionAsync(ct);

        foreach (var l in req.Lines)
        {
            if (!products.TryGetValue(l.ProductId, out var product))
                throw new NotFoundException("Product");
            if (l.Quantity == 0)
                throw new AppException($"Quantity for {product.Name} cannot be zero.", 400);
            // A whole-unit product rejects 2.5 but accepts -3, since only the fractional part is
            // checked.
            if (!product.AllowDecimalQty && l.Quantity != decimal.Truncate(l.Quantity))
                throw new AppException(
                    $"{product.Name} is sold in whole {product.Unit}; {l.Quantity} is not allowed.", 400);

            // Positive for a gain, negative for a loss — signed per reason.
            var signed = req.Reason switch
            {
                AdjustmentReason.OpeningStock or AdjustmentReason.Found
                 or AdjustmentReason.Return =>
                    Math.Abs(l.Quantity),
                AdjustmentReason.Damage or AdjustmentReason.Theft or AdjustmentReason.Loss
                 or AdjustmentReason.Breakage or AdjustmentReason.Expired
                 or AdjustmentReason.WriteOff or AdjustmentReason.Wastage or AdjustmentReason.TransferOut
                 or AdjustmentReason.ReturnToSupplier or AdjustmentReason.RepairConsumption
                    => -Math.Abs(l.Quantity),
                _ => l.Quantity, // CycleCount carries its own sign
            };

            // An explicit BatchId is used as given; BatchNo is only consulted when no id was
            // supplied.
            var batchId = l.BatchId;
            if (batchId is null && !string.IsNullOrWhiteSpace(l.BatchNo))
            {
                var batchNo = l.BatchNo.Trim();
                // The tracked entities are searched before the database, so a second line naming a
                // batch created earlier in this request reuses it instead of adding a duplicate.
                var batch = db.Batches.Local.FirstOrDefault(
                                b => b.ProductId == product.Id && b.BatchNo == batchNo)
                          ?? await db.Batches.FirstOrDefaultAsync(
                                b => b.ProductId == product.Id && b.BatchNo == batchNo, ct);

                if (batch is null)
                {
                    // Only the cloud host may create batches; a till must find an existing one.
                    if (!host.IsCloud)
                        throw new AppException(
                            $"Batch {batchNo} is unknown here. Receive it at head office first.", 400);
                    batch = new Batch
                    {
                        TenantId = ctx.TenantId,
                        ProductId = product.Id,
                        BatchNo = batchNo,
                        ExpiryDate = l.ExpiryDate,
                        CostPrice = l.UnitCost > 0 ? l.UnitCost : product.CostPrice,
                        Mrp = product.Mrp,
                    };
                    db.Batches.Add(batch);
                }
                batchId = batch.Id;
            }

            // Only gains from OpeningStock or Found require a batch on batch-tracked products;
            // losses and counts may stay unbatched.
            if (product.TrackBatches && batchId is null
                && req.Reason is AdjustmentReason.OpeningStock or AdjustmentReason.Found)
                throw new AppException(
                    $"{product.Name} is batch-tracked: enter a batch number.", 400);

            adj.Lines.Add(new StockAdjustmentLine
            {
                StockAdjustmentId = adj.Id,
                ProductId = product.Id,
                BatchId = batchId,
                QuantityDelta = signed,
                UnitCost = l.UnitCost > 0 ? l.UnitCost : product.CostPrice,
            });
        }

        // The counter is per terminal, or per branch when there is no terminal, so tills number
        // independently.
        var counterKey = $"{ctx.TerminalId ?? branch.Id:N}:ADJ";
        adj.DocumentNo = await docs.NextAsync(counterKey, "ADJ-" + branch.Code, ct);

        // The document number must be set first, because PostAsync copies it into each movement.
        await PostAsync(adj, ct);
        outbox.Enqueue("stock.adjusted", adj.Id, adj);
        // The outbox entry is queued before this save, so it is written with the adjustment and
        // the movements in the same transaction.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return adj;
    }

    /// <summary>Add a validated adjustment and post its stock movements to the ledger.</summary>
    public async Task PostAsync(StockAdjustment adj, CancellationToken ct = default)
    {
        // Nothing is saved here; the caller saves and commits, as CreateAsync does. Each line
        // becomes one movement carrying its signed delta.
        db.StockAdjustments.Add(adj);
        var movements = adj.Lines.Select(l => new StockMovement
        {
            TenantId = adj.TenantId,
            BranchId = adj.BranchId,
            ProductId = l.ProductId,
            BatchId = l.BatchId,
            Quantity = l.QuantityDelta,
            UnitCost = l.UnitCost,
            Type = StockAdjustment.MovementFor(adj.Reason),
            SourceDocumentId = adj.Id,
            SourceDocumentNo = adj.DocumentNo,
            TerminalId = adj.TerminalId,
            OccurredAtUtc = adj.OccurredAtUtc,
        }).ToList();
        await ledger.PostAsync(movements, ct);
    }
}
