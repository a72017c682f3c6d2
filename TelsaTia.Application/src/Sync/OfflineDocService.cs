/*
 * Lets a till record goods receipts, transfers it sends or receives, and quotations, writing each
 * locally and queueing it in the outbox; on a cloud host the write methods hand the request
 * straight to the owning service. On a till, each stock document follows the same order inside one
 * transaction. TillAsync resolves the branch and till, a till reference number is drawn, a stock
 * adjustment is created inside gate.Suppress(), a command carrying that reference is enqueued, and
 * SaveChanges then Commit persist the adjustment and the outbox row together. IncomingAsync and
 * QueuedAsync read back transfers on the way and queued outbox rows.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Purchasing;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using static TelsaTia.Domain.Tenancy.Permission;

namespace TelsaTia.Application.Sync;

/// <summary>
/// Documents the till writes while it is offline: goods received, transfers and quotations. Each is written locally with a till
/// reference number and queued in the outbox so the cloud picks it up once the till is connected again.
/// </summary>
public sealed class OfflineDocService(IAppDbContext db, ICurrentContext ctx, IClock clock, PosHostOptions host, IOutbox outbox,
    OutboxGate gate, StockAdjustmentService adjustments, DocumentNumberService docs, PermissionService perms,
    TenantSettingsProvider settings, GoodsReceiptService grns, StockTransferService transfers, QuotationService quotes)
{
    /// <summary>
    /// Requires a branch and a till on the current context (400 otherwise) and a stored Branch row
    /// (NotFoundException otherwise); a till with no row or no code falls back to "T", so reference
    /// prefixes still come out as, say, GRN-MAIN-T.
    /// </summary>
    private async Task<(Branch branch, string code, Guid tid)> TillAsync(CancellationToken ct)
    {
        Guid branchId = ctx.BranchId ?? throw new AppException("No branch selected.", 400);
        Guid tid = ctx.TerminalId ?? throw new AppException("No till selected.", 400);
        Branch branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == branchId, ct)
                        ?? throw new NotFoundException("Branch");
        string code = await db.Terminals.AsNoTracking().Where(t => t.Id == tid).Select(t => t.Code).FirstOrDefaultAsync(ct) ?? "T";
        return (branch, code, tid);
    }

    /// <summary>
    /// A goods receipt on the till. It becomes a received stock adjustment carrying a till reference number, and the receipt is queued
    /// for the cloud with the same reference. The adjustment and the queued row are committed together.
    /// </summary>
    public async Task<string> ReceiveGoodsAsync(GrnRequest r, CancellationToken ct = default)
    {
        // The cloud returns its own document number rather than a till reference.
        if (host.IsCloud) return (await grns.CreateAsync(r, ct)).DocumentNo; // the cloud takes a real number and syncs it down
        await perms.RequireAsync(StockAdjust, ct);
        if (r.Lines.Count == 0) throw new AppException("Add at least one item.", 400);
        var (branch, code, tid) = await TillAsync(ct);
        // Suppliers are only read locally, so one created in the cloud must sync down before a
        // till can receive from it.
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == r.SupplierId, ct)
                       ?? throw new AppException("This supplier has not reached the till yet. Connect to the internet once so suppliers sync down.", 400);
        // Free stock alone is allowed: Quantity 0 with FreeQuantity 2 passes, but 0 and 0, or any
        // negative value, is rejected.
        foreach (var l in r.Lines)
            if (l.Quantity < 0 || l.FreeQuantity < 0 || l.UnitCost < 0 || l.Quantity + l.FreeQuantity <= 0)
                throw new AppException("Quantities must be above zero and costs cannot be negative.", 400);

        // An exception before CommitAsync leaves the transaction uncommitted when it is disposed,
        // so no adjustment or queued row is kept without the other.
        await using var tx = await db.BeginTransactionAsync(ct);
        // The sequence key is per till and document type, with the terminal GUID in N format (32
        // hex digits, no hyphens); the prefix joins the branch code and till code, e.g.
        // GRN-MAIN-T2.
        string tillRef = await docs.NextAsync($"{tid:N}:GRN", $"GRN-{branch.Code}-{code}", ct);
        StockAdjustment doc;
        using (gate.Suppress())
        {
            // Bought and free units are booked as one received quantity at the unit cost: 10
            // bought plus 2 free at 4.50 becomes a line of 12 at 4.50.
            doc = await adjustments.CreateAsync(new StockAdjustmentRequest(branch.Id, AdjustmentReason.Received, tillRef,
                $"GRN from {supplier.Name}" + (string.IsNullOrWhiteSpace(r.SupplierInvoiceNo) ? "" : $" inv {r.SupplierInvoiceNo}"),
                [.. r.Lines.Select(l => new StockAdjustmentLineRequest(l.ProductId, l.Quantity + l.FreeQuantity, l.UnitCost, l.BatchNo, l.ExpiryDate))],
                SupplierId: supplier.Id), ct);
        }
        // The outbox row is keyed by the adjustment's id, and the request is forwarded with the
        // till's reference appended to its note.
        outbox.Enqueue("doc.grn", doc.Id, new GrnCommand(doc.Id, tillRef, r with
        {
            BranchId = branch.Id, // the till's branch, not the payload's
            Note = AddRef(r.Note, tillRef),
        }));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return tillRef;
    }

    /// <summary>
    /// Send a transfer from this till. The cloud owns the transfer and its number; offline it becomes a transfer-out stock adjustment at
    /// the products' cost price, queued so the cloud can create the transfer for the receiving branch.
    /// </summary>
    public async Task<string> SendTransferAsync(TransferRequest r, CancellationToken ct = default)
    {
        // In the cloud the transfer is saved as a draft, sent, then re-read for the number it was
        // given.
        if (host.IsCloud)
        {
            Guid id = await transfers.SaveDraftAsync(r, ct);
            await transfers.SendAsync(id, ct);
            return (await transfers.GetAsync(id, ct)).DocumentNo;
        }
        await perms.RequireAsync(TransferStock, ct);
        if (!await settings.HasAsync(FeatureFlags.Transfers, ct)) throw new AppException("Branch transfers are switched off for this business.", 400);
        var (branch, code, tid) = await TillAsync(ct);
        // A till may only send from the branch it sits in, and never to that same branch.
        if (r.FromBranchId != branch.Id) throw new AppException("A till can only send from its own branch.", 400);
        if (r.ToBranchId == branch.Id) throw new AppException("Choose a different receiving branch.", 400);
        if (!await db.Branches.AnyAsync(b => b.Id == r.ToBranchId, ct)) throw new NotFoundException("Branch");
        if (r.Lines.Count == 0) throw new AppException("Add at least one item.", 400);
        if (r.Lines.Any(l => l.Quantity <= 0)) throw new AppException("Quantities must be above zero.", 400);

        // The outgoing leg is valued at each product's cost price.
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        // A product missing from this dictionary is valued at 0 by GetValueOrDefault below.
        var costs = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.CostPrice, ct);

        // When the feature is on, a till may not send more than this branch has on hand.
        if ((await settings.GetAsync(ct)).Has(FeatureFlags.Batches))
        {
            // Balance rows are summed per product, so two rows of 4 and 2 give 6 on hand; a
            // product with no rows counts as 0.
            var onHand = (await db.StockBalances.AsNoTracking()
                    .Where(b => b.BranchId == branch.Id && ids.Contains(b.ProductId)).ToListAsync(ct))
                .GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.Sum(b => b.OnHand));
            // Lines are grouped so repeated products add up: lines of 3 and 4 for a product with 6
            // on hand fail with "Only 6 on hand".
            foreach (var g in r.Lines.GroupBy(l => l.ProductId))
                if (g.Sum(l => l.Quantity) > onHand.GetValueOrDefault(g.Key))
                    throw new AppException($"Only {onHand.GetValueOrDefault(g.Key):0.###} on hand for one of the items.", 400);
        }

        await using var tx = await db.BeginTransactionAsync(ct);
        // Transfers use their own per-till sequence key and a TRN prefix, separate from goods
        // receipts.
        string tillRef = await docs.NextAsync($"{tid:N}:TRN", $"TRN-{branch.Code}-{code}", ct);
        StockAdjustment doc;
        using (gate.Suppress())
        {
            // The outgoing leg carries the batch id from the request but no batch number or expiry
            // date.
            doc = await adjustments.CreateAsync(new StockAdjustmentRequest(branch.Id, AdjustmentReason.TransferOut, tillRef,
                "Transfer " + tillRef + " sent", [.. r.Lines.Select(l => new StockAdjustmentLineRequest(l.ProductId, l.Quantity,
                    costs.GetValueOrDefault(l.ProductId), null, null, l.BatchId))]), ct);
        }
        // The id is cleared so the forwarded request carries no transfer id.
        outbox.Enqueue("doc.transfer.send", doc.Id, new TransferSendCommand(doc.Id, tillRef,
            r with { Id = null, Note = AddRef(r.Note, tillRef) }));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return tillRef;
    }

    /// <summary>
    /// Receive a transfer sent by another branch. The cloud receives it directly; at the till the transfer is received locally at once
    /// and the receipt is queued so the cloud can complete it.
    /// </summary>
    public async Task ReceiveTransferAsync(ReceiveTransferRequest r, CancellationToken ct = default)
    {
        if (host.IsCloud) { await transfers.ReceiveAsync(r, ct); return; }
        // The transfer must already have synced to this till, since it is looked up only locally.
        var t = await db.StockTransfers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == r.TransferId, ct)
                ?? throw new AppException("That transfer has not reached this till yet. Connect to the internet once.", 400);
        // Only the receiving branch may take it in; a context with no branch never matches.
        if (t.ToBranchId != ctx.BranchId) throw new AppException("That transfer is for another branch.", 400);

        // Receive locally now so the stock can be sold here; the queued command lets the cloud record the receipt.
        await using var tx = await db.BeginTransactionAsync(ct);
        // The local receive runs inside gate.Suppress(), as with the adjustments above, and within
        // the same transaction as the queued row.
        using (gate.Suppress()) { await transfers.ReceiveAsync(r, ct); }
        // The transfer is re-read after receiving to pick up the incoming adjustment id; when it
        // is still null the transfer id keys the outbox row instead.
        Guid? inId = await db.StockTransfers.AsNoTracking().Where(x => x.Id == r.TransferId)
            .Select(x => x.InAdjustmentId).FirstAsync(ct);
        outbox.Enqueue("doc.transfer.receive", inId ?? r.TransferId,
            new TransferReceiveCommand(inId ?? r.TransferId, t.DocumentNo, r));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Transfers another branch has sent to this till's branch (status <see cref="TransferStatus.InTransit"/>), oldest first, so the
    /// till can see what is on the way and receive it.
    /// </summary>
    public async Task<IReadOnlyList<StockTransfer>> IncomingAsync(CancellationToken ct = default)
    {
        // Lines are loaded in line-number order for display; only in-transit transfers addressed
        // to the current branch are returned.
        return await db.StockTransfers.AsNoTracking()
            .Include(t => t.Lines.OrderBy(l => l.LineNo))
            .Where(t => t.ToBranchId == ctx.BranchId && t.Status == TransferStatus.InTransit)
            .OrderBy(t => t.CreatedAtUtc).ToListAsync(ct);
    }

    /// <summary>
    /// A quotation. It is saved on the till like any other document and, when not running in the cloud, also queued for the cloud.
    /// It moves no stock and books no revenue.
    /// </summary>
    public async Task<Guid> SaveQuotationAsync(QuotationRequest r, CancellationToken ct = default)
    {
        // Both hosts save the quotation; only a till also queues it.
        Guid id = await quotes.SaveAsync(r, ct);
        if (!host.IsCloud)
        {
            // The saved quotation is re-read so the queued payload is the stored document rather
            // than the request.
            var q = await quotes.GetAsync(id, ct) ?? throw new NotFoundException("Quotation");
            outbox.Enqueue("quotation.saved", q.Id, q); // the whole document travels
            await db.SaveChangesAsync(ct);
        }
        return id;
    }

    /// <summary>
    /// "  urgent " with reference TRN-MAIN-T2-5 becomes "urgent (till ref TRN-MAIN-T2-5)"; an empty
    /// or blank note becomes "Till ref TRN-MAIN-T2-5".
    /// </summary>
    private static string AddRef(string? note, string tillRef) => string.IsNullOrWhiteSpace(note) ? "Till ref " + tillRef : note.Trim() + " (till ref " + tillRef + ")";

    /// <summary>The latest 100 documents this till has queued for the cloud, newest first, with their status and last error.</summary>
    public async Task<IReadOnlyList<QueuedDocument>> QueuedAsync(CancellationToken ct = default)
    {
        // These are the four message types this service enqueues, so other outbox traffic is left
        // out.
        string[] types = ["doc.grn", "doc.transfer.send", "doc.transfer.receive", "quotation.saved"];
        var rows = await db.OutboxMessages.AsNoTracking().Where(o => types.Contains(o.Type))
            .OrderByDescending(o => o.CreatedAtUtc).Take(100).ToListAsync(ct);
        // Each row's status is returned as its enum name, with the reference read out of its JSON
        // payload.
        return rows.Select(o => new QueuedDocument(o.Id, o.Type, TillRefOf(o.PayloadJson), o.CreatedAtUtc, o.Status.ToString(), o.LastError)).ToList();
    }

    private static string TillRefOf(string json)
    {
        try
        {
            // Keys are matched case-sensitively at the root; "tillRef" is tried before
            // "documentNo", so a payload with both reports the till reference.
            using var d = JsonDocument.Parse(json);
            // The first of tillRef or documentNo found in the payload.
            foreach (var key in new[] { "tillRef", "documentNo" })
                if (d.RootElement.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String) return p.GetString() ?? "";
        }
        catch (JsonException) { }
        // A payload that is not valid JSON, or has neither key as a string, gives an empty
        // reference instead of failing the list.
        return "";
    }
}
