/*
 * Splits a requested sale quantity for one product across its batches at a single branch, earliest
 * expiry first. It loads the product's batches and its batch-tracked balances without tracking,
 * and sums the on-hand quantity per batch. Candidates are ordered by expiry date and then batch
 * number. It takes stock from batches with a positive balance in that order until the quantity is
 * covered, and adds any remainder to the first candidate. Only a list of picks is returned;
 * nothing is written.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

public sealed record BatchPick(Batch Batch, decimal Quantity);

/// <summary>
/// FEFO: First-Expiring-First-Out.
///
/// Called inside the POS transaction because three things must be atomic together:
/// pick the batch → write the sale line (with batch_id) → deduct non-negative stock.
///
/// Runs once per LINE — a basket of the same product from two queues picks independently.
/// Never crosses a branch.
/// </summary>
public sealed class BatchPicker
{
    private readonly IAppDbContext db;
    private readonly IClock clock;

    public BatchPicker(IAppDbContext db, IClock clock)
    {
        this.db = db; this.clock = clock;
    }

    /// <summary>
    /// If quantity is zero or negative, the result is an empty list, unless no candidates exist, in
    /// which case it throws.
    /// </summary>
    public async Task<IReadOnlyList<BatchPick>> PickAsync(
        Guid productId, Guid branchId, decimal quantity, bool skipExpired, CancellationToken ct = default)
    {
        var today = clock.Today;

        var batches = await db.Batches.AsNoTracking()
            .Where(b => b.ProductId == productId)
            .ToListAsync(ct);

        // Excluding Guid.Empty keeps untracked stock from counting toward any batch.
        var balances = await db.StockBalances.AsNoTracking()
            .Where(b => b.BranchId == branchId && b.ProductId == productId && b.BatchId != Guid.Empty)
            .ToListAsync(ct);

        // Example: batch A expires first and has 3 on hand, and batch B has 10. A request for 5
        // yields A 3 and B 2.
        var candidates = batches
            .Where(b => !skipExpired || !b.IsExpired(today))
            .Select(b => (Batch: b,
                Available: balances.Where(x => x.BatchId == b.Id).Sum(x => x.OnHand)))
            .OrderBy(x => x.Batch.ExpiryDate ?? DateOnly.MaxValue)   // NULL expiry → last
            .ThenBy(x => x.Batch.BatchNo)
            .ToList();

        // This is reached when the product has no batches, or when skipExpired is set and every
        // batch is expired. The error carries status 400.
        if (candidates.Count == 0)
        {
            throw new AppException("No sellable (unexpired) batch exists for this product.", 400);
        }

        var picks = new List<BatchPick>();
        var remaining = quantity;

        // Batches with zero or negative balances are skipped here but remain candidates for the
        // fallback.
        foreach (var c in candidates.Where(c => c.Available > 0))
        {
            if (remaining <= 0) break;
            var take = Math.Min(remaining, c.Available);
            picks.Add(new BatchPick(c.Batch, take));
            remaining -= take;
        }

        // Any shortfall goes to the FIRST candidate so stock will go negative and the
        // cashier gets the all-or-nothing negative-stock rejection downstream, rather than a
        // silent zero quantity on the sale line.
        if (remaining > 0)
        {
            var fallback = candidates[0].Batch;
            var existing = picks.FindIndex(p => p.Batch.Id == fallback.Id);
            // Example: only A has stock (3) and 5 are requested, so A is picked for 3. The
            // remaining 2 go to A, giving 5, which is rebuilt with `with` because records are
            // immutable.
            if (existing >= 0) picks[existing] = picks[existing] with { Quantity = picks[existing].Quantity + remaining };
            else picks.Add(new BatchPick(fallback, remaining));
        }

        return picks;
    }
}
