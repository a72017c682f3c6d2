/*
 * Drafts, sends, receives, cancels and lists stock transfers between two branches of the current
 * business. A draft freezes a unit cost on each line. Sending posts an out-adjustment at the
 * sending branch and moves the transfer to InTransit. Receiving posts an in-adjustment at the
 * receiving branch for the quantities that arrived and sets the status to Received. Cancelling an
 * InTransit transfer posts a matching in-adjustment back at the sending branch. Each change runs
 * in one database transaction, so the adjustment and the status change commit together.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

/// <summary>Branches hand-carry goods between them without a purchase order.</summary>
/// <remarks>
/// Send writes an out-adjustment at the sending branch, costed at each product's cost price as
/// frozen on the draft. Receive, allowed only for goods in transit, books an in-adjustment at the
/// receiving branch for what actually arrived. Any difference between sent and received needs a
/// reason.
/// </remarks>
public sealed class StockTransferService
{
    /// <summary>
    /// These seven fields hold the constructor arguments in parameter order, db through perms; the
    /// methods below refer to them by these names.
    /// </summary>
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly DocumentNumberService _docs;
    private readonly StockAdjustmentService _adjustments;
    private readonly TenantSettingsProvider _settings;
    private readonly PermissionService _perms;
    /// <summary>Creates the service.</summary>
    public StockTransferService(
        IAppDbContext db,
        ICurrentContext ctx,
        IClock clock,
        DocumentNumberService docs,
        StockAdjustmentService adjustments,
        TenantSettingsProvider settings,
        PermissionService perms)
    {
        _db = db; _ctx = ctx; _clock = clock; _docs = docs; _adjustments = adjustments; _settings = settings; _perms = perms;
    }

    /// <summary>Plain listing.</summary>
    public async Task<IReadOnlyList<TransferRow>> ListAsync(TransferStatus? status, Guid? branchId, CancellationToken ct = default)
        => (await PageAsync(status, branchId, 1, 300, ct)).Items;

    /// <summary>Newest first, paged.</summary>
    public async Task<PagedResult<TransferRow>> PageAsync(TransferStatus? status, Guid? branchId, int page, int pageSize, CancellationToken ct = default)
    {
        // A page below 1 becomes 1. Rows are skipped as (page - 1) * pageSize, so page 3 of 20
        // skips 40 transfers.
        page = Math.Max(1, page);
        // Lines are loaded with each transfer because the row totals below count and sum them in
        // memory.
        IQueryable<StockTransfer> q = _db.StockTransfers.AsNoTracking().Include(t => t.Lines);
        if (status is { } s) q = q.Where(t => t.Status == s);
        // A branch filter matches a transfer on either side, so the list shows both outgoing and
        // incoming transfers for that branch.
        if (branchId is { } b) q = q.Where(t => t.FromBranchId == b || t.ToBranchId == b);
        // The total is counted on the filtered query before paging, so it covers every matching
        // transfer and not just this page.
        int total = await q.CountAsync(ct);
        List<StockTransfer> rows = await q.OrderByDescending(t => t.CreatedAtUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        // Every branch name is loaded once for the lookup. A branch id with no match shows as "?"
        // instead of failing the row.
        Dictionary<Guid, string> branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        return new PagedResult<TransferRow>(rows.Select(t => new TransferRow(
            t.Id, t.DocumentNo, t.TransferDate,
            branches.GetValueOrDefault(t.FromBranchId, "?"), branches.GetValueOrDefault(t.ToBranchId, "?"),
            t.Status, t.Lines.Count,
            t.Lines.Sum(l => l.SentQuantity), t.Lines.Sum(l => l.ReceivedQuantity), t.Lines.Sum(l => l.Discrepancy),
            t.SentValue)).ToList(), page, pageSize, total);
    }

    /// <summary>Detail.</summary>
    public Task<StockTransfer?> GetAsync(Guid id, CancellationToken ct = default)
        => _db.StockTransfers.AsNoTracking().Include(t => t.Lines.OrderBy(l => l.LineNo)).FirstOrDefaultAsync(t => t.Id == id, ct);

    /// <summary>Create or replace a draft.</summary>
    public async Task<Guid> SaveDraftAsync(TransferRequest r, CancellationToken ct = default)
    {
        // The draft checks run in this order, before any transaction opens: permission, feature
        // flag, at least one line, two different branches, then both branches must exist.
        await _perms.RequireAsync(Permission.TransferStock, ct);
        if (!await _settings.HasAsync(FeatureFlags.BranchTransfers, ct)) throw new TelsaTia.Application.Abstractions.AppException("Branch transfers are switched off for this business.", 400);
        if (r.Lines.Count == 0) throw new TelsaTia.Application.Abstractions.AppException("Add at least one item.", 400);
        if (r.FromBranchId == r.ToBranchId) throw new TelsaTia.Application.Abstractions.AppException("Choose two different branches.", 400);
        Branch from = await _db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == r.FromBranchId, ct) ?? throw new NotFoundException("Branch");
        if (!await _db.Branches.AnyAsync(b => b.Id == r.ToBranchId, ct)) throw new NotFoundException("Branch");
        List<Guid> ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Products are fetched once for the distinct ids. A repeated product on several lines is
        // still kept as separate lines below.
        Dictionary<Guid, Product> products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        await using IAppTransaction tx = await _db.BeginTransactionAsync(ct);
        StockTransfer t;
        if (r.Id is { } id)
        {
            // Editing loads the tracked draft and deletes all its old lines. The request's lines
            // then rebuild the draft completely instead of being merged into it.
            t = await _db.StockTransfers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Transfer");
            if (t.Status != TransferStatus.Draft) throw new TelsaTia.Application.Abstractions.AppException("Only a draft transfer can be edited.", 400);
            _db.StockTransferLines.RemoveRange(t.Lines);
            t.Lines.Clear();
        }
        else
        {
            // A new transfer takes its number from a sequence keyed on the sending branch id, with
            // the branch code in the prefix. The number is assigned only at creation, so later
            // edits keep it.
            t = new StockTransfer { TenantId = _ctx.TenantId, CreatedById = _ctx.UserId, CreatedAtUtc = _clock.UtcNow, Status = TransferStatus.Draft,
                DocumentNo = await _docs.NextAsync($"{from.Id:N}:TRN", "TRN-" + from.Code, ct) };
            _db.StockTransfers.Add(t);
        }
        t.FromBranchId = r.FromBranchId;
        t.ToBranchId = r.ToBranchId;
        t.TransferDate = r.TransferDate;
        t.Note = r.Note?.Trim();
        // Unit costs are read here once, before the lines are built, so each line keeps the cost
        // price as it stands at save time.
        Dictionary<Guid, decimal> costs = await CostsAsync(ids, r.FromBranchId, ct);
        int line = 0;
        foreach (TransferLineInput l in r.Lines)
        {
            // Line checks run inside the open transaction. A failure throws before SaveChanges and
            // commit, so neither the removed old lines nor the new header are saved.
            if (!products.TryGetValue(l.ProductId, out Product? p)) throw new NotFoundException("Product");
            if (l.Quantity <= 0) throw new TelsaTia.Application.Abstractions.AppException($"Quantity for {p.Name} must be greater than zero.", 400);
            // The whole-unit rule compares the quantity with its truncation. For example, 2.5
            // truncates to 2, so it is rejected for a product that does not allow decimal
            // quantities.
            if (!p.AllowDecimalQty && l.Quantity != decimal.Truncate(l.Quantity)) throw new TelsaTia.Application.Abstractions.AppException($"{p.Name} moves in whole {p.Unit}; {l.Quantity} is not allowed.", 400);
            if (p.TrackBatches && l.BatchId is null) throw new TelsaTia.Application.Abstractions.AppException($"{p.Name} is batch-tracked: choose the batch being sent.", 400);
            // Line numbers start at 1 in request order. GetAsync sorts the lines by this number.
            var add = new StockTransferLine { StockTransferId = t.Id, LineNo = ++line, ProductId = p.Id, BatchId = l.BatchId, Description = p.Name,
                SentQuantity = l.Quantity, UnitCost = costs.GetValueOrDefault(l.ProductId, p.CostPrice) };
            t.Lines.Add(add);
            _db.StockTransferLines.Add(add);
        }
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return t.Id;
    }

    /// <summary>
    /// Per-product sending cost: the product's cost price, frozen at save.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> CostsAsync(List<Guid> productIds, Guid branchId, CancellationToken ct)
    {
        // Only the cost price is projected for the requested products.
        var rows = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).Select(p => new { p.Id, p.CostPrice }).ToListAsync(ct);
        return rows.ToDictionary(p => p.Id, p => p.CostPrice);
    }

    /// <summary>
    /// Send: post the out-adjustment at the sending branch and move the transfer to InTransit.
    /// </summary>
    public async Task SendAsync(Guid id, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.TransferStock, ct);
        StockTransfer t = await _db.StockTransfers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Transfer");
        // Only a Draft can be sent, so a transfer cannot post its out-adjustment twice.
        if (t.Status != TransferStatus.Draft) throw new TelsaTia.Application.Abstractions.AppException($"This transfer is {t.Status}.", 400);
        if (t.Lines.Count == 0) throw new TelsaTia.Application.Abstractions.AppException("Add at least one item.", 400);
        // The on-hand check applies only when the InventoryControl feature is on. Otherwise stock
        // may go below zero at the sending branch.
        if ((await _settings.GetAsync(ct)).Has(FeatureFlags.InventoryControl))
        {
            Dictionary<(Guid, Guid), decimal> bal = await BalancesAsync(t.Lines.Select(l => l.ProductId).ToList(), t.FromBranchId, ct);
            // Lines of the same product and batch are checked together, as the checkout does.
            foreach (var group in t.Lines.GroupBy(l => (l.ProductId, l.BatchId ?? Guid.Empty)))
            {
                // A line without a batch is looked up under Guid.Empty. A product or batch with no
                // balance row counts as zero on hand, so any positive quantity fails.
                decimal have = bal.GetValueOrDefault(group.Key);
                decimal need = group.Sum(l => l.SentQuantity);
                if (need > have) throw new TelsaTia.Application.Abstractions.AppException($"{group.First().Description}: only {have:0.###} on hand at the sending branch.", 400);
            }
        }
        await using IAppTransaction tx = await _db.BeginTransactionAsync(ct);
        // The out-adjustment uses the WriteOff reason and each line's frozen unit cost. It
        // references the transfer id and its document number, and is created inside this
        // transaction.
        StockAdjustment a = await _adjustments.CreateAsync(new StockAdjustmentRequest(t.FromBranchId, AdjustmentReason.WriteOff, t.DocumentNo, $"Transfer {t.DocumentNo} sent",
            t.Lines.Select(l => new StockAdjustmentLineRequest(l.ProductId, l.SentQuantity, l.UnitCost, null, null, l.BatchId)).ToList(), null, t.Id), ct);
        t.OutAdjustmentId = a.Id;
        t.Status = TransferStatus.InTransit;
        t.SentById = _ctx.UserId;
        t.SentAtUtc = _clock.UtcNow;
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Receive goods in transit: book the in-adjustment at the receiving branch for what actually
    /// arrived. A line that differs from what was sent needs a reason, on the line or for the whole transfer.
    /// </summary>
    public async Task ReceiveAsync(ReceiveTransferRequest r, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.ReceiveTransfer, ct);
        StockTransfer t = await _db.StockTransfers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == r.TransferId, ct) ?? throw new NotFoundException("Transfer");
        if (t.Status != TransferStatus.InTransit) throw new TelsaTia.Application.Abstractions.AppException($"This transfer is {t.Status}; only goods in transit can be received.", 400);
        // Global query filters are bypassed, but the tenant is still matched explicitly. If a
        // product cannot be found, its whole-unit check below is skipped.
        Dictionary<Guid, Product> products = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.TenantId == _ctx.TenantId && t.Lines.Select(l => l.ProductId).Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        foreach (StockTransferLine line in t.Lines)
        {
            // A line missing from the request is received at its sent quantity.
            ReceiveLineInput? x = r.Lines.FirstOrDefault(q => q.LineId == line.Id);
            decimal received = x?.ReceivedQuantity ?? line.SentQuantity;
            if (received < 0) throw new TelsaTia.Application.Abstractions.AppException($"{line.Description}: received quantity cannot be negative.", 400);
            if (products.TryGetValue(line.ProductId, out Product? p) && !p.AllowDecimalQty && received != decimal.Truncate(received))
                throw new TelsaTia.Application.Abstractions.AppException($"{line.Description} moves in whole {p.Unit}.", 400);
            line.ReceivedQuantity = received;
            line.DiscrepancyReason = x?.Reason?.Trim();
            // A line whose received quantity differs from what was sent needs a reason, either on
            // the line or as the transfer-wide note. A negative discrepancy is reported as short,
            // for example "2 short".
            if (line.Discrepancy != 0 && string.IsNullOrWhiteSpace(line.DiscrepancyReason) && string.IsNullOrWhiteSpace(r.DiscrepancyNote))
                throw new TelsaTia.Application.Abstractions.AppException($"{line.Description}: {Math.Abs(line.Discrepancy):0.###} {(line.Discrepancy < 0 ? "short" : "extra")} - give a reason.", 400);
        }
        await using IAppTransaction tx = await _db.BeginTransactionAsync(ct);
        // Lines received at zero are left out. If every line is zero, no in-adjustment is created
        // and InAdjustmentId stays unset, but the transfer still becomes Received.
        List<StockAdjustmentLineRequest> inLines = t.Lines.Where(l => l.ReceivedQuantity > 0).Select(l => new StockAdjustmentLineRequest(l.ProductId, l.ReceivedQuantity, l.UnitCost, null, null, l.BatchId)).ToList();
        if (inLines.Count > 0)
        {
            // Stock is booked at the receiving branch with the Found reason. It uses each line's
            // received quantity and the cost frozen on the draft.
            StockAdjustment v = await _adjustments.CreateAsync(new StockAdjustmentRequest(t.ToBranchId, AdjustmentReason.Found, t.DocumentNo, $"Transfer {t.DocumentNo} received", inLines, null, t.Id), ct);
            t.InAdjustmentId = v.Id;
        }
        t.Status = TransferStatus.Received;
        t.ReceivedDate = r.ReceivedDate;
        t.ReceivedById = _ctx.UserId;
        t.ReceivedAtUtc = _clock.UtcNow;
        // The transfer-wide note is saved even when no line differs from what was sent.
        t.DiscrepancyNote = r.DiscrepancyNote?.Trim();
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>Cancel an unsent transfer, or a sent one whose goods are lost - the out is reversed.</summary>
    public async Task CancelAsync(Guid id, string reason, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.TransferStock, ct);
        // The reason is checked before the transfer is loaded, so a blank reason fails even for an
        // unknown id.
        if (string.IsNullOrWhiteSpace(reason)) throw new TelsaTia.Application.Abstractions.AppException("Give a reason.", 400);
        StockTransfer t = await _db.StockTransfers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Transfer");
        if (t.Status == TransferStatus.Received) throw new TelsaTia.Application.Abstractions.AppException("A received transfer cannot be cancelled; send it back as a new transfer.", 400);
        // Cancelling a transfer that is already cancelled does nothing, so repeated calls post no
        // further adjustments.
        if (t.Status == TransferStatus.Cancelled) return;
        await using IAppTransaction tx = await _db.BeginTransactionAsync(ct);
        // Only an InTransit transfer has stock out of the sending branch. A Found adjustment there
        // returns the full sent quantities. A Draft is cancelled without any stock movement.
        if (t.Status == TransferStatus.InTransit)
            await _adjustments.CreateAsync(new StockAdjustmentRequest(t.FromBranchId, AdjustmentReason.Found, t.DocumentNo, $"Transfer {t.DocumentNo} cancelled: {reason.Trim()}",
                t.Lines.Select(l => new StockAdjustmentLineRequest(l.ProductId, l.SentQuantity, l.UnitCost, null, null, l.BatchId)).ToList(), null, t.Id), ct);
        t.Status = TransferStatus.Cancelled;
        // The cancel reason is appended to any existing note. With no earlier note, the text " |
        // Cancelled: damaged" is trimmed to "Cancelled: damaged".
        t.DiscrepancyNote = $"{t.DiscrepancyNote} | Cancelled: {reason.Trim()}".Trim('|', ' ');
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>On hand per (product, batch) at a branch.</summary>
    private async Task<Dictionary<(Guid, Guid), decimal>> BalancesAsync(List<Guid> productIds, Guid branchId, CancellationToken ct)
        => (await _db.StockBalances.AsNoTracking().Where(b => b.BranchId == branchId && productIds.Contains(b.ProductId)).ToListAsync(ct))
            .GroupBy(b => (b.ProductId, b.BatchId)).ToDictionary(g => g.Key, g => g.Sum(x => x.OnHand));
}
