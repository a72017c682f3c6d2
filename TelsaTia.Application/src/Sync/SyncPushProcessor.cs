using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Purchasing;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Support;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sync;

/// <summary>
/// Applies a batch of messages pushed by an offline terminal.
///
/// Each message commits in its own transaction. A business failure (insufficient
/// stock, shift closed, …) is reported and dropped — retrying won't change the
/// outcome. A technical failure leaves the message unapplied so the terminal
/// retries it.
/// </summary>
public sealed class SyncPushProcessor
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly SalePostingService _salePosting;
    private readonly StockAdjustmentService _adjustments;
    private readonly GoodsReceiptService _grns;
    private readonly StockTransferService _transfers;
    private readonly ReplayScope _replay;

    public SyncPushProcessor(IAppDbContext db, ICurrentContext ctx, IClock clock,
        SalePostingService salePosting, StockAdjustmentService adjustments,
        GoodsReceiptService grns, StockTransferService transfers, ReplayScope replay)
    {
        _db = db; _ctx = ctx; _clock = clock;
        _salePosting = salePosting; _adjustments = adjustments;
        _grns = grns; _transfers = transfers; _replay = replay;
    }

    public async Task<PushResponse> ProcessAsync(PushRequest req, CancellationToken ct = default)
    {
        if (_ctx.TerminalId is not { } terminalId) throw new AppException("Device token has no terminal.", 401);
        if (_ctx.BranchId is not { } branchId) throw new AppException("Device token has no branch.", 401);

        var results = new List<PushResult>(req.Messages.Count);

        // Apply strictly in client order — sales reference products those messages
        // don't touch, but ordering still keeps timestamps and audit sensible.
        foreach (var msg in req.Messages.OrderBy(m => m.CreatedAtUtc))
        {
            results.Add(await ProcessOneAsync(msg, terminalId, branchId, ct));
            _db.ClearTracking();
        }

        // Bookkeeping on the device record + a record of what failed, so an
        // offline app that never comes back isn't invisible.
        var terminal = await _db.Terminals.FirstOrDefaultAsync(t => t.Id == terminalId, ct);
        if (terminal is not null)
        {
            terminal.LastSeenAtUtc = terminal.LastPushAtUtc = _clock.UtcNow;
            terminal.AppVersion = req.AppVersion;
            terminal.PendingMessages = Math.Max(0, req.Pending);
            terminal.RejectedMessages = Math.Max(0, req.Rejected);
            terminal.SyncCursor = req.Cursor;
            terminal.LastSyncError = string.IsNullOrWhiteSpace(req.LastError) ? null : req.LastError[..Math.Min(400, req.LastError.Length)];
            if (terminal.LastSyncError is not null) terminal.LastSyncErrorAtUtc = _clock.UtcNow;
        }

        foreach (var bad in results.Where(x => x.Status == PushStatus.Rejected))
        {
            var msg = req.Messages.First(m => m.MessageId == bad.MessageId);
            if (await _db.SyncFailures.AnyAsync(f => f.MessageId == bad.MessageId, ct)) continue;
            _db.SyncFailures.Add(new SyncFailure
            {
                TenantId = _ctx.TenantId,
                TerminalId = terminalId,
                MessageId = bad.MessageId,
                Type = msg.Type,
                AggregateId = msg.AggregateId,
                DocumentNo = DocumentNoOf(msg),
                Error = (bad.Error ?? "").Substring(0, Math.Min(500, (bad.Error ?? "").Length)),
                AtUtc = _clock.UtcNow,
            });
        }

        await _db.SaveChangesAsync(ct);

        return new PushResponse(results, _clock.UtcNow);
    }

    private async Task<PushResult> ProcessOneAsync(PushMessage msg, Guid terminalId, Guid branchId, CancellationToken ct)
    {
        try
        {
            // Idempotent: seen this message already → already applied.
            var seen = await _db.ProcessedMessages.AnyAsync(p => p.Id == msg.MessageId, ct);
            if (seen) return new PushResult(msg.MessageId, PushStatus.Duplicate);

            await using var tx = await _db.BeginTransactionAsync(ct);

            switch (msg.Type)
            {
                case "sale.completed":
                    await ApplySaleAsync(Read<Sale>(msg), terminalId, branchId, ct);
                    break;

                case "shift.upserted":
                    await ApplyShiftAsync(Read<Shift>(msg), terminalId, branchId, ct);
                    break;

                case "stock.adjusted":
                    await ApplyAdjustmentAsync(Read<StockAdjustment>(msg), terminalId, branchId, ct);
                    break;

                case "customer.upserted":
                    await ApplyCustomerAsync(Read<Customer>(msg), ct);
                    break;

                case "cash.movement":
                    await ApplyCashAsync(Read<CashMovement>(msg), terminalId, branchId, ct);
                    break;

                // ── Documents: replayed through the same service the SPA uses,
                // so every rule (stock, value, costing) is the server's own.
                case "doc.grn":
                    await ReplayGrnAsync(Read<GrnCommand>(msg), branchId, ct);
                    break;
                case "doc.transfer.send":
                    await ReplayTransferSendAsync(Read<TransferSendCommand>(msg), branchId, ct);
                    break;
                case "doc.transfer.receive":
                    await ReplayTransferReceiveAsync(Read<TransferReceiveCommand>(msg), branchId, ct);
                    break;
                case "quotation.saved":
                    await ApplyQuotationAsync(Read<Quotation>(msg), branchId, ct);
                    break;
                case "kitchen.ticket":
                    await ApplyKitchenAsync(Read<KitchenTicket>(msg), terminalId, branchId, ct);
                    break;
                case "error.logged":
                    await ApplyErrorAsync(Read<ErrorLog>(msg), ct);
                    break;
                case "audit.logged":
                    await ApplyAuditAsync(Read<AuditLogEntry>(msg), ct);
                    break;

                default:
                    return new PushResult(msg.MessageId, PushStatus.Rejected, $"Unknown message type '{msg.Type}'.");
            }

            _db.ProcessedMessages.Add(new ProcessedMessage
            {
                Id = msg.MessageId,
                TenantId = _ctx.TenantId,
                TerminalId = terminalId,
                Type = msg.Type,
                ProcessedAtUtc = _clock.UtcNow,
            });

            // Flush so a failure in the id-claim or anything else throws here,
            // while we can still be turned into a per-message verdict.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return new PushResult(msg.MessageId, PushStatus.Accepted);
        }
        catch (Exception ex) when (ex is DomainException or AppException or JsonException)
        {
            return new PushResult(msg.MessageId, PushStatus.Rejected, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Most common cause: two terminals racing the same insert. If another
            // worker already applied it, that's a success, not an error.
            _db.ClearTracking();
            var dup = await _db.ProcessedMessages.AnyAsync(p => p.Id == msg.MessageId, ct);
            if (dup) return new PushResult(msg.MessageId, PushStatus.Duplicate);

            return new PushResult(msg.MessageId, PushStatus.Failed, ex.GetBaseException().Message);
        }
    }

    /// <summary>The document number buried in a push message's payload, for the
    /// Sync Failures list.</summary>
    private static string DocumentNoOf(PushMessage msg)
    {
        try { return msg.Payload.TryGetProperty("documentNo", out var d) ? d.GetString() ?? "" : ""; }
        catch (InvalidOperationException) { return ""; }
    }

    // ══ Document replay ════════════════════════════════════════════════════
    // These wrap the same services the SPA calls. The services re-read stock and
    // values from the database, stamp costs under the offline lot code, and post
    // the stock ledger — so a replayed document is rule-for-rule identical to
    // one posted from an online terminal.

    private async Task ReplayGrnAsync(GrnCommand c, Guid branchId, CancellationToken ct)
    {
        // The GRN references its own issues: the cost layers an offline transfer
        // minted live only in the extract, and a lot minted for the receipt is not
        // in the device's copy of the masters — so both bypass pre-posting validity.
        using var _ = _replay.Begin();
        await _grns.CreateAsync(c.Request with { BranchId = branchId }, ct);
    }

    private async Task ReplayTransferSendAsync(TransferSendCommand c, Guid branchId, CancellationToken ct)
    {
        // Save the draft under its id so the later receive message can find it,
        // then post the issue.
        using var _ = _replay.Begin();
        var id = await _transfers.SaveDraftAsync(c.Request with { Id = null, FromBranchId = branchId }, ct);
        await _transfers.SendAsync(id, ct);
    }

    private async Task ReplayTransferReceiveAsync(TransferReceiveCommand c, Guid branchId, CancellationToken ct)
    {
        var existing = await _db.StockTransfers.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == c.Request.TransferId, ct);
        if (existing is null) throw new AppException("Transfer not found.", 400);
        if (existing.ToBranchId != branchId) throw new AppException("That transfer is for another branch.", 400);

        // Already received — e.g. the device retried after a lost response.
        if (existing.Status == TransferStatus.Received) return;

        using var _ = _replay.Begin();
        await _transfers.ReceiveAsync(c.Request, ct);
    }

    // ══ Master + history replay ════════════════════════════════════════════

    /// <summary>Upserts a quotation as a unit — header and its lines. Quotations
    /// are written whole, so the extract's lines replace whatever was there.</summary>
    private async Task ApplyQuotationAsync(Quotation incoming, Guid branchId, CancellationToken ct)
    {
        var existing = await _db.Quotations.Include(q => q.Lines)
            .FirstOrDefaultAsync(q => q.Id == incoming.Id, ct);

        incoming.TenantId = _ctx.TenantId;
        incoming.BranchId = branchId;
        foreach (var line in incoming.Lines) line.QuotationId = incoming.Id;

        if (existing is null)
        {
            _db.Quotations.Add(incoming);
            return;
        }

        // A converted or void quotation isn't rewound by a late-arriving edit —
        // the sale that converted it is its own message.
        if (existing.Status is QuotationStatus.Converted or QuotationStatus.Void) return;

        _db.QuotationLines.RemoveRange(existing.Lines);

        existing.CustomerId = incoming.CustomerId;
        existing.CustomerName = incoming.CustomerName;
        existing.ValidUntil = incoming.ValidUntil;
        existing.Note = incoming.Note;
        existing.Status = incoming.Status;
        existing.SubTotal = incoming.SubTotal;
        existing.DiscountTotal = incoming.DiscountTotal;
        existing.TaxTotal = incoming.TaxTotal;
        existing.GrandTotal = incoming.GrandTotal;
        existing.Lines = incoming.Lines;
        // Because the lines themselves are new entities parented through Lines.
        foreach (var line in incoming.Lines) _db.QuotationLines.Add(line);
    }

    /// <summary>Upserts a kitchen ticket with its lines and moves it forward.</summary>
    private async Task ApplyKitchenAsync(KitchenTicket incoming, Guid terminalId, Guid branchId, CancellationToken ct)
    {
        var existing = await _db.KitchenTickets.FirstOrDefaultAsync(t => t.Id == incoming.Id, ct);

        if (existing is null)
        {
            incoming.TenantId = _ctx.TenantId;
            incoming.TerminalId = terminalId;
            incoming.BranchId = branchId;
            foreach (var line in incoming.Lines) line.KitchenTicketId = incoming.Id;
            _db.KitchenTickets.Add(incoming);
            foreach (var line in incoming.Lines) _db.KitchenTicketLines.Add(line);
            return;
        }

        if (existing.Status is KitchenStatus.Served or KitchenStatus.Cancelled) return;

        // Status only ever moves forward.
        if (incoming.Status < existing.Status && incoming.Status != KitchenStatus.Cancelled) return;

        existing.Status = incoming.Status;
        existing.StartedAtUtc = incoming.StartedAtUtc ?? existing.StartedAtUtc;
        existing.ReadyAtUtc = incoming.ReadyAtUtc ?? existing.ReadyAtUtc;
        existing.ServedAtUtc = incoming.ServedAtUtc ?? existing.ServedAtUtc;
    }

    private async Task ApplyCashAsync(CashMovement m, Guid terminalId, Guid branchId, CancellationToken ct)
    {
        if (await _db.CashMovements.AnyAsync(x => x.Id == m.Id, ct)) return;
        if (m.Amount <= 0) throw new AppException("Cash movement amount must be greater than zero.", 400);

        m.TenantId = _ctx.TenantId;
        m.TerminalId = terminalId;
        m.BranchId = branchId;
        _db.CashMovements.Add(m);
    }

    private async Task ApplyErrorAsync(ErrorLog e, CancellationToken ct)
    {
        var existing = await _db.ErrorLogs.FirstOrDefaultAsync(x => x.Id == e.Id, ct);
        if (existing is not null)
        {
            existing.Occurrences = Math.Max(existing.Occurrences, e.Occurrences);
            existing.LastSeenAtUtc = e.LastSeenAtUtc > existing.LastSeenAtUtc ? e.LastSeenAtUtc : existing.LastSeenAtUtc;
            return;
        }
        e.TenantId = _ctx.TenantId;
        e.Source = ErrorSource.Client;
        _db.ErrorLogs.Add(e);
    }

    private async Task ApplyAuditAsync(AuditLogEntry a, CancellationToken ct)
    {
        if (await _db.AuditLogEntries.AnyAsync(x => x.Id == a.Id, ct)) return;
        a.TenantId = _ctx.TenantId;
        a.Source = AuditSource.Client;
        _db.AuditLogEntries.Add(a);
    }

    private static T Read<T>(PushMessage msg) =>
        msg.Payload.Deserialize<T>(JsonDefaults.Options) ?? throw new JsonException("Empty payload.");

    // ── Posted documents ─────────────────────────────────────────────────────
    // Posted documents are immutable: replaying one twice is a no-op, so a
    // retried push can never double a sale's stock.

    private async Task ApplySaleAsync(Sale sale, Guid terminalId, Guid branchId, CancellationToken ct)
    {
        if (await _db.Sales.AnyAsync(s => s.Id == sale.Id, ct)) return;
        if (sale.Lines.Count == 0) throw new AppException("Sale has no lines.", 400);

        sale.TenantId = _ctx.TenantId;
        sale.TerminalId = terminalId;
        sale.BranchId = branchId;
        sale.ReceivedAtUtc = _clock.UtcNow;
        foreach (var line in sale.Lines) line.SaleId = sale.Id;
        foreach (var p in sale.Payments) p.SaleId = sale.Id;

        // Products can have changed since the device last synced — re-read them
        // here so the sale is posted with the *server's* current cost and stock,
        // not the device's snapshot.
        var ids = sale.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.IgnoreQueryFilters()
            .Where(p => p.TenantId == _ctx.TenantId && ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        if (products.Count != ids.Count)
            throw new AppException("Sale references an unknown product.", 400);

        await _salePosting.PostAsync(sale, products, ct);
    }

    // ── Shifts ───────────────────────────────────────────────────────────────

    private async Task ApplyShiftAsync(Shift incoming, Guid terminalId, Guid branchId, CancellationToken ct)
    {
        var existing = await _db.Shifts.FirstOrDefaultAsync(s => s.Id == incoming.Id, ct);
        if (existing is null)
        {
            incoming.TenantId = _ctx.TenantId;
            incoming.TerminalId = terminalId;
            incoming.BranchId = branchId;
            _db.Shifts.Add(incoming);
            return;
        }

        // A terminal only ever updates its own shifts.
        if (existing.TerminalId != terminalId || existing.BranchId != branchId)
            throw new AppException("That shift belongs to another terminal.", 400);

        // Closed shifts are immutable.
        if (existing.Status == ShiftStatus.Closed) return;

        existing.ClosedAtUtc = incoming.ClosedAtUtc;
        existing.DeclaredCash = incoming.DeclaredCash;
        existing.ExpectedCash = incoming.ExpectedCash;
        existing.Variance = incoming.Variance;
        existing.Status = incoming.Status;
    }

    // ── Stock adjustments ────────────────────────────────────────────────────

    private async Task ApplyAdjustmentAsync(StockAdjustment adj, Guid terminalId, Guid branchId, CancellationToken ct)
    {
        if (await _db.StockAdjustments.AnyAsync(a => a.Id == adj.Id, ct)) return;

        adj.TenantId = _ctx.TenantId;
        adj.TerminalId = terminalId;
        adj.BranchId = branchId;
        foreach (var line in adj.Lines) line.StockAdjustmentId = adj.Id;

        await _adjustments.PostAsync(adj, ct);
    }

    // ── Masters ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Last-write-wins on a whole-aggregate basis. Per-field merge isn't worth
    /// the complexity for masters edited by one admin offline.
    /// </summary>
    private async Task ApplyCustomerAsync(Customer incoming, CancellationToken ct)
    {
        var existing = await _db.Customers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.TenantId == _ctx.TenantId && c.Id == incoming.Id, ct);

        if (existing is null)
        {
            incoming.TenantId = _ctx.TenantId;
            incoming.Version = 0;
            _db.Customers.Add(incoming);
            return;
        }

        if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
        {
            existing.Name = incoming.Name;
            existing.Phone = incoming.Phone;
            existing.Email = incoming.Email;
        }
    }
}
