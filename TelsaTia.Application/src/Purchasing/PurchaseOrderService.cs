/*
 * Serves purchase orders: paged listing with name lookups, the list of orders open for receiving,
 * saving drafts, and status changes. ListAsync and OpenForReceivingAsync both load orders with
 * their lines and then turn supplier and branch ids into names through Names, showing "?" for any
 * id not found. SaveAsync checks the request, then inside one transaction either creates a
 * numbered draft or replaces an existing draft's lines, and recalculates totals before saving.
 * SaveAsync and SetStatusAsync first require the PurchasingManage permission, and SetStatusAsync
 * allows only a few status moves.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Purchasing;

public sealed class PurchaseOrderService
{
    readonly IAppDbContext db;
    readonly ICurrentContext ctx;
    readonly IClock clock;
    readonly Common.DocumentNumberService docs;
    readonly PermissionService perms;

    public PurchaseOrderService(IAppDbContext db, ICurrentContext ctx, IClock clock,
        Common.DocumentNumberService docs, PermissionService perms)
    {
        this.db = db; this.ctx = ctx; this.clock = clock; this.docs = docs; this.perms = perms;
    }

    public async Task<PagedResult<PoRow>> ListAsync(PurchaseOrderStatus? status,
        Guid? supplierId, string? q, int page, CancellationToken ct = default)
    {
        // A page below 1 becomes 1, and the page size is fixed at 50, so page 3 skips 100 orders.
        page = Math.Max(1, page);
        var query = db.PurchaseOrders.AsNoTracking().Include(p => p.Lines)
            .AsQueryable();
        if (status is { } s) query = query.Where(p => p.Status == s);
        if (supplierId is { } sid) query = query.Where(p => p.SupplierId == sid);
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The term is trimmed and upper-cased before the DocumentNo substring match, so " po-"
            // becomes "PO-".
            var term = q.Trim().ToUpper();
            query = query.Where(p => p.DocumentNo.Contains(term));
        }
        // The count is taken before paging, so the result reports every matching order, not just
        // the 50 shown.
        var total = await query.CountAsync(ct);
        var rows = await query
            .OrderByDescending(p => p.CreatedAtUtc)
            .Skip((page - 1) * 50).Take(50)
            .ToListAsync(ct);

        var (suppliers, branches) = await Names(rows.Select(r => r.SupplierId),
            rows.Select(r => r.BranchId), ct);
        // On each line, received quantity is capped at the ordered quantity, so receiving extra
        // cannot push the share up. For lines of 10 ordered/12 received and 10 ordered/0 received,
        // that is (10 + 0) / 20 = 50. A total ordered quantity of zero gives 0 instead of dividing
        // by zero.
        return new PagedResult<PoRow>(rows.Select(p => new PoRow(
            p.Id, p.DocumentNo, p.OrderDate, p.ExpectedDate,
            suppliers.GetValueOrDefault(p.SupplierId, "?"),
            branches.GetValueOrDefault(p.BranchId, "?"),
            p.GrandTotal, p.Status,
            // Percentage of the ordered quantity received so far.
            p.Lines.Sum(l => l.Quantity) == 0 ? 0m
              : Math.Round(100m * p.Lines.Sum(l => Math.Min(l.ReceivedQuantity,
                    l.Quantity)) / p.Lines.Sum(l => l.Quantity), 0))).ToList(),
            page, 50, total);
    }

    /// <summary>
    /// Runs one query for suppliers and one for branches. For suppliers, model-level query filters
    /// are switched off and the tenant condition is written out, so no other supplier filter hides
    /// a name here. Branches keep their filters.
    /// </summary>
    async Task<(Dictionary<Guid, string> s, Dictionary<Guid, string> b)> Names(
        IEnumerable<Guid> sids, IEnumerable<Guid> bids, CancellationToken ct)
    {
        // The id sequences are made into lists so that Contains can be used inside the database
        // queries.
        var s = sids.ToList(); var b = bids.ToList();
        var suppliers = await db.Suppliers.AsNoTracking().IgnoreQueryFilters()
            .Where(x => x.TenantId == ctx.TenantId && s.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var branches = await db.Branches.AsNoTracking()
            .Where(x => b.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        return (suppliers, branches);
    }

    /// <summary>
    /// Lines come back sorted by LineNo. The order is not tracked, so changes made to the returned
    /// object are not saved.
    /// </summary>
    public Task<PurchaseOrder?> GetAsync(Guid id, CancellationToken ct = default) =>
        db.PurchaseOrders.AsNoTracking().Include(p => p.Lines.OrderBy(l => l.LineNo))
            .FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>Approved/partially received orders — what a goods receipt
    /// can be raised against.</summary>
    public async Task<IReadOnlyList<PoRow>> OpenForReceivingAsync(Guid? supplierId, CancellationToken ct = default)
    {
        var q = db.PurchaseOrders.AsNoTracking().Include(p => p.Lines)
            .Where(p => p.Status == PurchaseOrderStatus.Approved ||
                        p.Status == PurchaseOrderStatus.PartiallyReceived);
        if (supplierId is { } sid) q = q.Where(p => p.SupplierId == sid);
        // Oldest order date first, capped at 200 orders. The received-share column is left at 0 in
        // these rows.
        var rows = await q.OrderBy(p => p.OrderDate).Take(200).ToListAsync(ct);
        var (suppliers, branches) = await Names(rows.Select(r => r.SupplierId),
            rows.Select(r => r.BranchId), ct);
        return rows.Select(p => new PoRow(p.Id, p.DocumentNo, p.OrderDate,
            p.ExpectedDate, suppliers.GetValueOrDefault(p.SupplierId, "?"),
            branches.GetValueOrDefault(p.BranchId, "?"), p.GrandTotal, p.Status,
            0m)).ToList();
    }

    public async Task<Guid> SaveAsync(PoRequest r, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.PurchasingManage, ct);
        // These checks run before the transaction starts, so a bad request fails without opening
        // one.
        if (r.Lines.Count == 0) throw new AppException("Add at least one item.");
        if (!await db.Suppliers.AnyAsync(s => s.Id == r.SupplierId, ct))
            throw new NotFoundException("Supplier");
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == r.BranchId, ct)
            ?? throw new NotFoundException("Branch");

        // Product ids are de-duplicated for the lookup. Any id that is not found makes the line
        // loop throw NotFound.
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // The document number, the line replacement and the save all happen inside this
        // transaction. An exception before the commit leaves nothing committed.
        await using var tx = await db.BeginTransactionAsync(ct);

        PurchaseOrder po;
        if (r.Id is { } id)
        {
            po = await db.PurchaseOrders.Include(p => p.Lines)
                .FirstOrDefaultAsync(p => p.Id == id, ct) ?? throw new NotFoundException("Purchase order");
            // Only drafts can be edited. Old lines are deleted and rebuilt from the request, so
            // line numbers start again at 1.
            if (po.Status != PurchaseOrderStatus.Draft)
                throw new AppException("Only a draft order can be edited.");
            db.PurchaseOrderLines.RemoveRange(po.Lines);
            po.Lines.Clear();
        }
        else
        {
            po = new PurchaseOrder
            {
                TenantId = ctx.TenantId,
                CreatedById = ctx.UserId,
                CreatedAtUtc = clock.UtcNow,
                Status = PurchaseOrderStatus.Draft,
                DocumentNo = await docs.NextAsync($"{branch.Id:N}:PO", "PO-" + branch.Code, ct),
            };
            db.PurchaseOrders.Add(po);
        }

        po.BranchId = branch.Id;
        po.SupplierId = r.SupplierId;
        po.OrderDate = r.OrderDate;
        po.ExpectedDate = r.ExpectedDate;
        po.Note = r.Note?.Trim();
        // A positive percentage takes precedence: it is stored and the amount is zeroed. A
        // percentage of 5 with an amount of 100 saves 5% and 0. Otherwise the percentage is null,
        // and the amount is rounded, with a null amount becoming 0.
        po.BillDiscountPercent = r.BillDiscountPercent is > 0 ? r.BillDiscountPercent : null;
        po.BillDiscount = r.BillDiscountPercent is > 0 ? 0m : Money.Round(r.BillDiscountAmount ?? 0m);

        int n = 0;
        foreach (var line in r.Lines)
        {
            if (!products.TryGetValue(line.ProductId, out var product))
                throw new NotFoundException("Product");
            // The ordered quantity is checked with allowZero set only when the line has free
            // quantity. The free quantity itself is always checked with allowZero true.
            Quantities.Check(product, line.Quantity, allowZero: line.FreeQuantity > 0);
            Quantities.Check(product, line.FreeQuantity, allowZero: true);
            // The discount must lie between 0 and the line's gross cost. With 10 units at 2.50,
            // anything up to 25 is accepted.
            if (line.UnitCost < 0 || line.Discount < 0 || line.Discount > line.Quantity * line.UnitCost)
                throw new AppException("Check cost and discount on " + product.Name + ".");
            var pl = new PurchaseOrderLine
            {
                PurchaseOrderId = po.Id,
                LineNo = ++n,
                ProductId = product.Id,
                Description = product.Name,
                Quantity = line.Quantity,
                FreeQuantity = line.FreeQuantity,
                UnitCost = line.UnitCost,
                DiscountAmount = Money.Round(line.Discount),
            };
            // Each line is added both to the order's collection and to the line set.
            po.Lines.Add(pl);
            db.PurchaseOrderLines.Add(pl);
        }
        // Totals are recalculated only after every line is in place and before the save.
        po.Recalculate();
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return po.Id;
    }

    public async Task SetStatusAsync(Guid id, PurchaseOrderStatus to, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.PurchasingManage, ct);
        var po = await db.PurchaseOrders.Include(p => p.Lines).FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new NotFoundException("Purchase order");
        // Allowed moves are Draft to Approved (recording approver and time), Draft or Approved to
        // Cancelled, and PartiallyReceived to Completed.
        switch (to)
        {
            case PurchaseOrderStatus.Approved when po.Status == PurchaseOrderStatus.Draft:
                po.Status = PurchaseOrderStatus.Approved;
                po.ApprovedById = ctx.UserId; po.ApprovedAtUtc = clock.UtcNow; break;
            case PurchaseOrderStatus.Cancelled
                when po.Status is PurchaseOrderStatus.Draft or PurchaseOrderStatus.Approved:
                po.Status = PurchaseOrderStatus.Cancelled; break;
            case PurchaseOrderStatus.Completed when po.Status == PurchaseOrderStatus.PartiallyReceived:
                po.Status = PurchaseOrderStatus.Completed;
                break;
            default:
                // Every other pair is rejected with both statuses named, for example Approved to
                // Completed, or Approved to Approved.
                throw new AppException($"A {po.Status} order cannot be changed to {to}.");
        }
        await db.SaveChangesAsync(ct);
    }
}
