/*
 * Stores, lists and deletes parked carts for the current branch, with each query filtered on the
 * context's branch. SaveAsync looks for an existing row by Id, then by table, and creates one only
 * when both miss, so saving again to the same table overwrites its draft. TablesAsync collects the
 * table ids that hold a parked row and marks them among the branch's active tables.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

public sealed class HeldOrderService
{
    private readonly IAppDbContext db;
    private readonly ICurrentContext ctx;
    private readonly IClock clock;

    public HeldOrderService(IAppDbContext db, ICurrentContext ctx, IClock clock)
    {
        this.db = db;
        this.ctx = ctx;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<HeldOrderDto>> ListAsync(CancellationToken ct = default) =>
        await db.HeldOrders.AsNoTracking()
            .Where(h => h.BranchId == ctx.BranchId)
            .OrderBy(h => h.Label)
            .Select(h => new HeldOrderDto(h.Id, h.Label, h.TableId, h.CartJson, h.UpdatedAtUtc))
            .ToListAsync(ct);

    /// <summary>Insert (no Id) or update an existing held order/bill in place.</summary>
    public async Task<HeldOrderDto> SaveAsync(SaveHeldOrderRequest req, CancellationToken ct = default)
    {
        HeldOrder? h = null;
        // An Id that matches no row in this branch does not fail; the table lookup or a new insert
        // follows instead.
        if (req.Id is { } id)
            h = await db.HeldOrders.FirstOrDefaultAsync(x => x.Id == id && x.BranchId == ctx.BranchId, ct);
        // A seated table holds at most one draft: saving again replaces it.
        if (h is null && req.TableId is { } tableId)
            h = await db.HeldOrders.FirstOrDefaultAsync(x => x.TableId == tableId && x.BranchId == ctx.BranchId, ct);
        if (h is null)
        {
            h = new HeldOrder
            {
                TenantId = ctx.TenantId,
                BranchId = ctx.BranchId ?? throw new AppException("No branch selected.", 400),
                TerminalId = ctx.TerminalId ?? Guid.Empty
            };
            db.HeldOrders.Add(h);
        }

        // With a blank label at 14:05 UTC this gives "Hold 1405"; the clock is read again below,
        // so the label and timestamp may differ.
        h.Label = string.IsNullOrWhiteSpace(req.Label) ? $"Hold {clock.UtcNow:HHmm}" : req.Label.Trim();
        h.TableId = req.TableId;
        h.CartJson = req.CartJson;
        h.UpdatedAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        return new HeldOrderDto(h.Id, h.Label, h.TableId, h.CartJson, h.UpdatedAtUtc);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var h = await db.HeldOrders.FirstOrDefaultAsync(x => x.Id == id && x.BranchId == ctx.BranchId, ct);
        // An unknown id, or one from another branch, is a silent no-op.
        if (h is null) return;
        db.HeldOrders.Remove(h);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<TableDto>> TablesAsync(CancellationToken ct = default)
    {
        // Loaded first as a local list so Contains below becomes an IN filter in the table query.
        var occupied = await db.HeldOrders.AsNoTracking()
            .Where(h => h.BranchId == ctx.BranchId && h.TableId != null)
            .Select(h => h.TableId!.Value)
            .ToListAsync(ct);
        return await db.DiningTables.AsNoTracking()
            .Where(t => t.BranchId == ctx.BranchId && t.IsActive)
            .OrderBy(t => t.Area).ThenBy(t => t.Name)
            .Select(t => new TableDto(t.Id, t.Name, t.Area, t.Seats, occupied.Contains(t.Id)))
            .ToListAsync(ct);
    }
}
