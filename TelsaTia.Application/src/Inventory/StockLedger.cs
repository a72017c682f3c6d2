/*
 * Records stock movements and folds them into running on-hand rows keyed by branch, product and
 * batch, with a null batch treated as Guid.Empty. Movements are grouped so that each key gets one
 * summed delta. The delta goes to a balance already tracked by the context if there is one;
 * otherwise cloud hosts use a set-based update and other hosts load and modify the row, and a new
 * row is inserted when none exists. Added rows and in-memory changes reach the database only when
 * the caller saves the context, but the cloud update runs at once.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

/// <summary>
/// Posts stock ledger rows. Each row is an immutable fact; the indexed
/// StockBalance table is the O(1) on-hand view.
///
/// A movement may have batch_id = Guid.Empty. There is a unique index on
/// (branch_id, product_id, batch_id), and Postgres unique indexes allow multiple
/// NULLs but NOT multiple equal non-null values — a Guid cannot be null. So
/// batch_id is NOT NULL with Guid.Empty as the "untracked" sentinel.
/// </summary>
public sealed class StockLedger
{
    private readonly IAppDbContext db;
    private readonly IClock clock;
    private readonly PosHostOptions host;

    public StockLedger(IAppDbContext db, IClock clock, PosHostOptions host)
    {
        this.db = db; this.clock = clock; this.host = host;
    }

    public async Task PostAsync(IReadOnlyCollection<StockMovement> movements, CancellationToken ct = default)
    {
        // An empty collection returns before anything is added or queried.
        if (movements.Count == 0) return;

        db.StockMovements.AddRange(movements);
        var now = clock.UtcNow;

        // Grouping example: movements of -2 and -3 for one product with a null batch form a single
        // group keyed on Guid.Empty with delta -5, so each balance row is changed once per call.
        foreach (var group in movements.GroupBy(m => (m.BranchId, m.ProductId, m.BatchId ?? Guid.Empty)))
        {
            var (branchId, productId, batchId) = group.Key;
            var delta = group.Sum(m => m.Quantity);

            // Sale and the adjustment it creates can debit the same product/batch in the
            // same transaction. The balance row is cached in the unit of work; reload it
            // instead of asking the database to UPDATE an entity we just inserted.
            var tracked = db.StockBalances.Local.FirstOrDefault(b =>
                b.BranchId == branchId && b.ProductId == productId && b.BatchId == batchId);
            // This catches a balance added or loaded earlier in the same context. An unsaved added
            // row is not in the database, so ExecuteUpdateAsync would update zero rows and a
            // second entity with the same key would be inserted.
            if (tracked is not null)
            {
                tracked.OnHand += delta;
                tracked.UpdatedAtUtc = now;
                continue;
            }

            if (host.IsCloud)
            {
                // set-based update: one statement, no read-modify-write window
                var updated = await db.StockBalances
                    .Where(b => b.BranchId == branchId && b.ProductId == productId && b.BatchId == batchId)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(b => b.OnHand, b => b.OnHand + delta)
                        .SetProperty(b => b.UpdatedAtUtc, now), ct);

                // Zero updated rows means no balance exists yet, so the group's delta becomes the
                // opening on-hand value. TenantId comes from the group's first movement.
                if (updated == 0)
                    db.StockBalances.Add(new StockBalance
                    {
                        TenantId = group.First().TenantId,
                        BranchId = branchId, ProductId = productId, BatchId = batchId,
                        OnHand = delta, UpdatedAtUtc = now,
                    });
            }
            else
            {
                // The loaded entity is tracked, so the change is written when the context is
                // saved.
                var bal = await db.StockBalances.FirstOrDefaultAsync(
                    b => b.BranchId == branchId && b.ProductId == productId && b.BatchId == batchId, ct);
                if (bal is not null)
                {
                    bal.OnHand += delta;
                    bal.UpdatedAtUtc = now;
                }
                else
                {
                    db.StockBalances.Add(new StockBalance
                    {
                        TenantId = group.First().TenantId,
                        BranchId = branchId, ProductId = productId, BatchId = batchId,
                        OnHand = delta, UpdatedAtUtc = now,
                    });
                }
            }
        }
    }
}
