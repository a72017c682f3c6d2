/*
 * Computes supplier payables from posted goods receipts (debits), posted purchase returns and
 * non-voided payments (credits), and live allocations that tie credits to receipts. Every read
 * path goes through LoadAsync into an in-memory Ledger, so balances, open receipts, unapplied
 * credit, the statement and the aging schedule all come from one snapshot rather than per-document
 * queries. Write paths (paying, set-off, auto set-off, return posting) load the same Ledger and
 * add SupplierAllocation rows through AddAllocation. Undoing works by flagging allocations
 * reversed or payments voided; the load filters then drop those rows, so outstanding and unapplied
 * amounts rise again without rows being deleted.
 */
namespace TelsaTia.Application.Purchasing;

using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

/// <summary>Supplier ledger: GRNs and purchase returns are the debits, payments the credits, and
/// allocations are the set-offs that wire the two sides together. The balance and the aging read
/// from the documents themselves, so a set-off of GRN-val to PR-val reduces both sides at once —
/// "our I.O.U. for returns cancels out X GRN(s)" is this mechanism, not a special case.</summary>
public sealed class PayablesService(
    IAppDbContext db, ICurrentContext ctx, IClock clock, DocumentNumberService docs)
{
    /// <summary>Outstanding per GRN and unapplied per credit. One sweep of the activity table,
    /// not a query per document.</summary>
    private sealed record Ledger(
        List<GoodsReceipt> Grns,
        List<PurchaseReturn> Returns,
        List<SupplierPayment> Payments,
        List<SupplierAllocation> Allocations)
    {
        /// <summary>
        /// Sums every live allocation against one receipt, from any source; receipt total minus
        /// this is its outstanding amount.
        /// </summary>
        public decimal SettledOn(Guid grnId) =>
            Allocations.Where(a => a.GoodsReceiptId == grnId).Sum(a => a.Amount);

        /// <summary>
        /// Sums what one payment or return has already been set off, across all receipts; its
        /// amount minus this is its unapplied credit.
        /// </summary>
        public decimal AppliedFrom(Guid sourceId) =>
            Allocations.Where(a => a.SourceId == sourceId).Sum(a => a.Amount);

        /// <summary>
        /// Gross position that ignores allocations entirely: receipts 1000, a return of 200 and a
        /// payment of 300 give 500 whether or not anything was set off.
        /// </summary>
        public decimal Balance =>
            Grns.Sum(g => g.GrandTotal) - Returns.Sum(r => r.Total) - Payments.Sum(p => p.Amount);

        /// <summary>
        /// Receipts with something left, e.g. total 1000 with 400 allocated yields Out 600; fully
        /// settled ones drop out. Oldest due date (or received date when none) comes first, ties
        /// broken by creation time, which is the order FIFO allocation consumes them in.
        /// </summary>
        public IEnumerable<(GoodsReceipt Grn, decimal Out)> Open() =>
            Grns.Select(g => (Grn: g, Out: g.GrandTotal - SettledOn(g.Id)))
                .Where(x => x.Out > decimal.Zero)
                .OrderBy(x => x.Grn.DueDate ?? x.Grn.ReceivedDate).ThenBy(x => x.Grn.CreatedAtUtc);

        /// <summary>
        /// Merges returns and payments into one credit list ordered by document date, so the auto
        /// set-off applies older credits first.
        /// </summary>
        public IEnumerable<(SupplierCreditType Type, Guid Id, string Doc, DateOnly Date, decimal Credit, decimal Unapplied)> Sources() =>
            Returns.Select(r => (SupplierCreditType.PurchaseReturn, r.Id, r.DocumentNo, Date: r.ReturnDate, r.Total,
                       r.Total - AppliedFrom(r.Id)))
                   .Concat(Payments.Select(p => (SupplierCreditType.Payment, p.Id, p.DocumentNo, Date: p.PaymentDate, p.Amount,
                       p.Amount - AppliedFrom(p.Id))))
                   .OrderBy(x => x.Date);
    }

    /// <summary>
    /// All queries run without tracking, so the returned entities are detached snapshots; writes go
    /// through new tracked rows added elsewhere.
    /// </summary>
    private async Task<Ledger> LoadAsync(Guid? supplierId, CancellationToken ct)
    {
        // Only posted returns with a positive total count as credit; drafts and zero-value returns
        // never reach the ledger.
        var returns = db.PurchaseReturns.AsNoTracking()
            .Where(r => r.Status == Domain.Purchasing.PurchaseReturnStatus.Posted && r.Total > decimal.Zero);
        var payments = db.SupplierPayments.AsNoTracking().Where(p => !p.IsVoided);
        // Reversed allocations are filtered here, which is how reversing a set-off restores both
        // the receipt's outstanding and the credit's unapplied amount.
        var allocations = db.SupplierAllocations.AsNoTracking().Where(a => !a.IsReversed);
        var grns = db.GoodsReceipts.AsNoTracking().Where(g => g.Status == Domain.Purchasing.GrnStatus.Received && g.GrandTotal > decimal.Zero);
        // With no supplier id every supplier's activity is loaded together; AgingAsync relies on
        // this and splits by supplier itself.
        if (supplierId.HasValue)
        {
            var sid = supplierId.Value;
            grns = grns.Where(g => g.SupplierId == sid);
            returns = returns.Where(r => r.SupplierId == sid);
            payments = payments.Where(p => p.SupplierId == sid);
            allocations = allocations.Where(a => a.SupplierId == sid);
        }

        return new Ledger(await grns.ToListAsync(ct), await returns.ToListAsync(ct),
            await payments.ToListAsync(ct), await allocations.ToListAsync(ct));
    }

    public async Task<decimal> BalanceAsync(Guid supplierId, CancellationToken ct = default) =>
        (await LoadAsync(supplierId, ct)).Balance;

    /// <summary>
    /// Returns zero both for a settled receipt and for one that is unknown, unposted or
    /// zero-valued, because those never enter the ledger.
    /// </summary>
    public async Task<decimal> GrnOutstandingAsync(Guid supplierId, Guid grnId, CancellationToken ct = default)
    {
        var l = await LoadAsync(supplierId, ct);
        var g = l.Grns.FirstOrDefault(x => x.Id == grnId);
        return g is null ? decimal.Zero : g.GrandTotal - l.SettledOn(g.Id);
    }

    /// <summary>What we owe a supplier, split into the documents: GRNs with the balance against each,
    /// purchase returns and payments with the part not yet applied to anything, and the statement
    /// running grantotal down the same ordering. One pass over activity rather than a query per line.</summary>
    public async Task<SupplierAccountDto> AccountAsync(Guid supplierId, CancellationToken ct = default)
    {
        // Global query filters are bypassed, so the tenant is matched explicitly here.
        var supplier = await db.Suppliers.AsNoTracking().IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.TenantId == ctx.TenantId && s.Id == supplierId, ct)
            ?? throw new NotFoundException("Supplier");
        var l = await LoadAsync(supplierId, ct);
        var today = clock.Today;

        var grns = l.Open().Select(x => new OpenGrnDto(x.Grn.Id, x.Grn.DocumentNo, x.Grn.SupplierInvoiceNo,
            x.Grn.ReceivedDate, x.Grn.DueDate, x.Grn.GrandTotal, l.SettledOn(x.Grn.Id), x.Out,
            x.Grn.DueDate is { } due && due < today ? today.DayNumber - due.DayNumber : 0)).ToList();
        // Only credits with something left are listed; the applied column is derived as total
        // minus unapplied.
        var credits = l.Sources().Where(s => s.Unapplied > decimal.Zero)
            .Select(s => new SupplierCreditDto(s.Type, s.Id, s.Doc, s.Date, s.Credit, s.Credit - s.Unapplied, s.Unapplied)).ToList();

        // Statement — credits (GRNs) push the balance up, debits (returns and payments) bring it
        // down, in the order the money moved.
        var lines = l.Grns.Select(g => (ReceivedDate: g.ReceivedDate, g.CreatedAtUtc, g.DocumentNo,
                Desc: "GRN" + (string.IsNullOrEmpty(g.SupplierInvoiceNo) ? "" : $" · inv {g.SupplierInvoiceNo}"),
                Debit: decimal.Zero, Credit: g.GrandTotal))
            .Concat(l.Returns.Select(r => (ReceivedDate: r.ReturnDate, r.CreatedAtUtc, r.DocumentNo, Desc: "Purchase return (debit note)",
                Debit: r.Total, Credit: decimal.Zero)))
            .Concat(l.Payments.Select(p => (ReceivedDate: p.PaymentDate, p.CreatedAtUtc, p.DocumentNo,
                Desc: $"Payment · {p.Method}" + (string.IsNullOrEmpty(p.Reference) ? "" : $" {p.Reference}"),
                Debit: p.Amount, Credit: decimal.Zero)))
            .OrderBy(e => e.ReceivedDate).ThenBy(e => e.CreatedAtUtc).ToList();
        // Running balance accumulates in the date order above, so its final value equals the
        // ledger's gross Balance.
        var run = decimal.Zero;
        var statement = new List<SupplierStatementLineDto>();
        foreach (var e in lines)
        {
            run += e.Credit - e.Debit;
            statement.Add(new SupplierStatementLineDto(e.ReceivedDate, e.DocumentNo, e.Desc, e.Debit, e.Credit, run));
        }

        // Receipt, return and payment ids share one lookup so each allocation can show both its
        // source and target document numbers.
        var names = new Dictionary<Guid, string>();
        foreach (var g in l.Grns) names[g.Id] = g.DocumentNo;
        foreach (var r in l.Returns) names[r.Id] = r.DocumentNo;
        foreach (var p in l.Payments) names[p.Id] = p.DocumentNo;
        // Newest set-offs first; an id missing from the loaded documents (for example a voided
        // payment's reversed line) shows as "?".
        var allocs = l.Allocations.OrderByDescending(a => a.AllocatedAtUtc)
            .Select(a => new SupplierAllocationDto(a.Id, names.GetValueOrDefault(a.SourceId, "?"),
                names.GetValueOrDefault(a.GoodsReceiptId, "?"), a.Amount, a.AllocatedAtUtc)).ToList();

        // Balance is gross, while outstanding and unapplied totals come from the open and credit
        // lists; balance equals outstanding minus unapplied when the allocations add up.
        return new SupplierAccountDto(supplier.Id, supplier.Name, l.Balance, grns.Sum(o => o.Outstanding),
            credits.Sum(c => c.Unapplied), grns, credits, statement, allocs);
    }

    /// <summary>Supplier aging — open GRNs bucketed by days overdue against their due date (falling back
    /// to the document date when none was given), netted against unapplied credit so the schedule reads
    /// the same as the statement. One load, every supplier at once.</summary>
    public async Task<IReadOnlyList<PayablesAgingRowDto>> AgingAsync(CancellationToken ct = default)
    {
        var l = await LoadAsync(null, ct);
        // Every supplier with any posted receipt, return or payment is a candidate row, even one
        // with no open receipts.
        var ids = l.Grns.Select(g => g.SupplierId).Concat(l.Returns.Select(r => r.SupplierId))
            .Concat(l.Payments.Select(p => p.SupplierId)).Distinct().ToList();
        // Fetched in one query; suppliers not found here still get a row, with blank code and name
        // "?".
        var suppliers = await db.Suppliers.AsNoTracking().IgnoreQueryFilters()
            .Where(s => s.TenantId == ctx.TenantId && ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);
        var today = clock.Today;

        var rows = new List<PayablesAgingRowDto>();
        foreach (var sid in ids)
        {
            // Per-supplier sub-ledger from the single full load, so Open and Sources see only that
            // supplier's allocations.
            var sl = new Ledger(
                [.. l.Grns.Where(g => g.SupplierId == sid)], [.. l.Returns.Where(r => r.SupplierId == sid)],
                [.. l.Payments.Where(p => p.SupplierId == sid)], [.. l.Allocations.Where(a => a.SupplierId == sid)]);
            // Buckets are current, 1 to 30, 31 to 60, 61 to 90 and over 90 days; a receipt 45 days
            // past due lands in the second overdue bucket.
            decimal cur = 0, d1 = 0, d2 = 0, d3 = 0, d4 = 0;
            foreach (var (grn, outstanding) in sl.Open())
            {
                // Without a due date the receipt counts as due on the day it was received.
                var dueOn = grn.DueDate ?? grn.ReceivedDate;
                var days = today.DayNumber - dueOn.DayNumber;
                if (days <= 0) cur += outstanding;
                else if (days <= 30) d1 += outstanding;
                else if (days <= 60) d2 += outstanding;
                else if (days <= 90) d3 += outstanding;
                else d4 += outstanding;
            }
            var credit = sl.Sources().Sum(s => s.Unapplied);
            // Suppliers with nothing owed and no spare credit are left out of the schedule.
            if (sl.Balance == 0 && credit == 0) continue;
            suppliers.TryGetValue(sid, out var supplier);
            rows.Add(new PayablesAgingRowDto(sid, supplier?.Code ?? "", supplier?.Name ?? "?",
                sl.Balance, cur, d1, d2, d3, d4, credit));
        }
        // Largest gross balance first.
        return rows.OrderByDescending(r => r.Balance).ToList();
    }

    // ---- payments ----------------------------------------------------------------------------

    /// <summary>Record a cash/card/bank payment to a supplier, FIFO-allocating it against the
    /// oldest outstanding GRNs unless the caller provides its own set-off. Explicit set-off
    /// allocations are ALSO capped: an allocation may not exceed what is still outstanding on
    /// the GRN it targets — no silent overpayment on either path.</summary>
    public async Task<SupplierPayment> PayAsync(SupplierPaymentRequest r, CancellationToken ct = default)
    {
        if (r.Amount <= 0)
            throw new AppException("Amount must be greater than zero.", 400);
        // Credit and loyalty are not cash tender and are refused as ways to pay a supplier.
        if (r.Method is PaymentMethod.Credit or PaymentMethod.Loyalty)
            throw new AppException("Pay by cash, card, bank transfer or cheque (Other).", 400);
        if (!await db.Suppliers.AnyAsync(s => s.Id == r.SupplierId, ct))
            throw new NotFoundException("Supplier");
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == r.BranchId, ct)
            ?? throw new NotFoundException("Branch");

        // The payment row, its document number and its allocations commit together or not at all.
        await using var tx = await db.BeginTransactionAsync(ct);
        var pay = new SupplierPayment
        {
            TenantId = ctx.TenantId,
            BranchId = branch.Id,
            SupplierId = r.SupplierId,
            PaymentDate = r.Date,
            Method = r.Method,
            Amount = Money.Round(r.Amount),
            Reference = r.Reference?.Trim(),
            ChequeDate = r.ChequeDate,
            Note = r.Note?.Trim(),
            CreatedById = ctx.UserId,
            CreatedAtUtc = clock.UtcNow,
            DocumentNo = await docs.NextAsync($"{branch.Id:N}:SPAY", "PAY-" + branch.Code, ct),
        };
        db.SupplierPayments.Add(pay);

        // Loaded after the payment is added but, being an untracked query, the ledger does not yet
        // include this payment.
        var l = await LoadAsync(r.SupplierId, ct);
        // Merge GRNs tracked in memory but not yet flushed, skipping those already loaded.
        foreach (var g in db.GoodsReceipts.Local.Where(g => g.SupplierId == r.SupplierId && l.Grns.All(x => x.Id != g.Id)).ToList())
            l.Grns.Add(g);
        // Explicit set-off lines take precedence; with none and no auto flag, the whole payment is
        // left as unapplied credit.
        if (r.Allocations is { Count: > 0 })
            Allocate(l, r.SupplierId, SupplierCreditType.Payment, pay.Id, pay.Amount, r.Allocations);
        else if (r.AutoAllocate)
            AllocateFifo(l, r.SupplierId, SupplierCreditType.Payment, pay.Id, pay.Amount);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return pay;
    }

    // ---- set-off -----------------------------------------------------------------------------

    /// <summary>Adjust/Set-off a credit (a purchase return or a payment) against outstanding
    /// GRNs with explicit amounts, up to the part of the credit not yet applied.</summary>
    public async Task SetOffAsync(SupplierSetOffRequest r, CancellationToken ct = default)
    {
        // The source must be a live credit of the stated type for this supplier; a voided payment
        // or unposted return is not found.
        var l = await LoadAsync(r.SupplierId, ct);
        var source = l.Sources().FirstOrDefault(s => s.Id == r.SourceId && s.Type == r.SourceType);
        if (source.Id == Guid.Empty)
            throw new NotFoundException("Payment or debit note");

        await using var tx = await db.BeginTransactionAsync(ct);
        // The cap is what the credit has left, so re-running a set-off cannot apply the same money
        // twice.
        Allocate(l, r.SupplierId, r.SourceType, r.SourceId, source.Unapplied, r.Allocations);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>Automatically set-off a supplier's payments and debit notes against outstanding GRNs
    /// (FIFO). Returns the amount newly allocated.</summary>
    public async Task<decimal> AutoSetOffAsync(Guid supplierId, CancellationToken ct = default)
    {
        var l = await LoadAsync(supplierId, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        var total = 0m;
        // Credits are taken oldest first. Each later one sees the earlier ones' new allocations
        // through the tracked Local set: a receipt owing 500 takes 300 from a return, then only
        // 200 from the next payment.
        foreach (var src in l.Sources().Where(s => s.Unapplied > 0))
            total += AllocateFifo(l, supplierId, src.Type, src.Id, src.Unapplied);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return total;
    }

    /// <summary>Unwind one set-off line. The GRN comes back to life and the credit's unapplied
    /// amount goes up by the same figure.</summary>
    public async Task ReverseAllocationAsync(Guid allocationId, CancellationToken ct = default)
    {
        var a = await db.SupplierAllocations.FirstOrDefaultAsync(x => x.Id == allocationId && !x.IsReversed, ct)
            ?? throw new NotFoundException("Allocation");
        // Only the flag changes; the row stays, and the load filters make its amount count
        // nowhere.
        a.IsReversed = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Void a payment and release any set-offs it had made.</summary>
    public async Task VoidPaymentAsync(Guid paymentId, CancellationToken ct = default)
    {
        var pay = await db.SupplierPayments.FirstOrDefaultAsync(x => x.Id == paymentId && !x.IsVoided, ct)
            ?? throw new NotFoundException("Payment");
        pay.IsVoided = true;
        // Releasing its allocations returns the receipts to open; the payment itself drops out of
        // Balance as voided.
        foreach (var a in await db.SupplierAllocations.Where(a => a.SourceId == paymentId && !a.IsReversed).ToListAsync(ct))
            a.IsReversed = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>A posted purchase return becomes set-off — the I.O.U. cancelling the GRN it came
    /// back against, up to what is still outstanding on it. Returns without a GRN and the leftover of
    /// an oversized return stay as unapplied credit for a later GRN.</summary>
    public async Task OnReturnPostedAsync(PurchaseReturn ret, CancellationToken ct = default)
    {
        // Returns not tied to a receipt, and zero-value ones, stay as free credit for later
        // set-off.
        if (ret.GoodsReceiptId is not { } grnId || ret.Total <= 0) return;
        var l = await LoadAsync(ret.SupplierId, ct);
        var grn = l.Grns.FirstOrDefault(g => g.Id == grnId);
        if (grn is null) return;
        // Capped at what the receipt still owes: outstanding 150 and a return of 200 sets off 150,
        // leaving 50 unapplied on the return.
        var amount = Math.Min(grn.GrandTotal - l.SettledOn(grn.Id), ret.Total);
        // Only added to the context; nothing is saved here, so it persists with whatever save the
        // caller makes.
        if (amount > 0) AddAllocation(ret.SupplierId, SupplierCreditType.PurchaseReturn, ret.Id, grn.Id, amount);
    }

    // ---- internals ---------------------------------------------------------------------------

    private void Allocate(Ledger ledger, Guid supplierId, SupplierCreditType type, Guid sourceId,
                          decimal available, IReadOnlyList<GrnAllocationInput> items)
    {
        // Working copy of outstanding per receipt, reduced as lines are taken so that several
        // lines on one receipt share its balance.
        var open = ledger.Open().ToDictionary(x => x.Grn.Id, x => x.Out);
        decimal sum = 0;
        // Zero lines are ignored rather than rejected.
        foreach (var it in items.Where(i => i.Amount != decimal.Zero))
        {
            if (it.Amount < 0) throw new AppException("Allocation amounts must be positive.", 400);
            if (!open.TryGetValue(it.GoodsReceiptId, out var outstanding))
                throw new AppException("A GRN in the set-off is not open for this supplier.", 400);
            // With 100 outstanding, lines of 60 and then 50 on the same receipt fail on the
            // second, as only 40 remains.
            if (it.Amount > outstanding)
                throw new AppException($"Allocation {it.Amount:N2} is more than the {outstanding:N2} outstanding.", 400);
            sum += it.Amount;
            AddAllocation(supplierId, type, sourceId, it.GoodsReceiptId, Money.Round(it.Amount));
            open[it.GoodsReceiptId] = outstanding - it.Amount;
        }
        // The total is checked only after every line has been added, so an over-budget request
        // throws with its allocations already in the context and no save made.
        if (sum > available)
            throw new AppException($"Allocations total {sum:N2} but only {available:N2} is available.", 400);
    }

    /// <summary>Oldest open GRN first — the supplier's ledger convention.</summary>
    private decimal AllocateFifo(Ledger ledger, Guid supplierId, SupplierCreditType type, Guid sourceId, decimal amount)
    {
        // Whatever is not used stays on the source as unapplied credit; the return value is the
        // part applied.
        var remaining = amount;
        foreach (var (grn, outstanding) in ledger.Open().ToList())
        {
            if (remaining <= decimal.Zero) break;
            // Allocations added earlier in this unit of work are not in the loaded ledger, so they
            // are subtracted here to avoid over-filling a receipt.
            var applied = db.SupplierAllocations.Local
                .Where(a => a.GoodsReceiptId == grn.Id && !a.IsReversed).Sum(a => a.Amount);
            var available = outstanding - applied;
            if (available <= decimal.Zero) continue;
            var a = Math.Min(remaining, available);
            AddAllocation(supplierId, type, sourceId, grn.Id, a);
            remaining -= a;
        }
        return amount - remaining;
    }

    /// <summary>
    /// Every set-off row gets the current tenant, user and time stamped on it; the caller owns
    /// saving.
    /// </summary>
    private void AddAllocation(Guid supplierId, SupplierCreditType type, Guid sourceId, Guid grnId, decimal amount) =>
        db.SupplierAllocations.Add(new SupplierAllocation
        {
            TenantId = ctx.TenantId,
            SupplierId = supplierId,
            SourceType = type,
            SourceId = sourceId,
            GoodsReceiptId = grnId,
            Amount = amount,
            AllocatedAtUtc = clock.UtcNow,
            CreatedById = ctx.UserId,
        });
}
