/*
 * Computes what each customer owes from sales charged to the account, returns credited to it,
 * receipts and the allocations that link them, and records receipts and allocations. Every read
 * and write first builds an in-memory Ledger from those rows through LoadAsync. Balances,
 * outstanding amounts and unapplied credit are all derived from that Ledger and never stored.
 * Allocation rows are created only through AddAllocation, and every method except
 * OnSalePostedAsync saves its own changes. Voiding a receipt or reversing an allocation only sets
 * a flag, and the load skips flagged rows, so invoices reopen and credit comes back on the next
 * read.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Customer receivables. Invoices charged to the account raise the
/// balance; receipts and on-account returns lower it, and set-off
/// matches each of them against the invoice it settles.
///
/// <para>Balance is always computed, never stored: it is a projection
/// of the ledger's rows.</para>
/// </summary>
public sealed class ReceivablesService
{
    /// <summary>
    /// Every write adds its rows to this one context, and the method that calls SaveChanges
    /// persists them.
    /// </summary>
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly DocumentNumberService _docs;

    public ReceivablesService(IAppDbContext db, ICurrentContext ctx, IClock clock, DocumentNumberService docs)
    {
        _db = db; _ctx = ctx; _clock = clock; _docs = docs;
    }

    // ---------------------------------------------------------------
    // Reads
    // ---------------------------------------------------------------

    /// <summary>
    /// The whole ledger, loaded once. Balance, aging, the statement and
    /// the open-invoice list all read from this, so every screen agrees.
    /// </summary>
    private async Task<Ledger> LoadAsync(Guid? customerId, CancellationToken ct)
    {
        // A sale counts only when it is completed, has a customer and carries at least one
        // on-account or advance-credit payment. Sales and returns come from this one query and are
        // split by kind below.
        var invoicesQ = _db.Sales.AsNoTracking()
            .Include(s => s.Payments)
            .Where(s => s.CustomerId != null && s.Status == SaleStatus.Completed
                        && s.Payments.Any(p => p.Method == PaymentMethod.OnAccount
                                               || p.Method == PaymentMethod.AdvanceCredit));
        // Voided receipts and reversed allocations are dropped here, and that is how voids and
        // reversals reach every derived figure.
        var receiptsQ = _db.CustomerReceipts.AsNoTracking().Where(r => !r.IsVoided);
        var allocsQ = _db.CustomerAllocations.AsNoTracking().Where(a => !a.IsReversed);

        // With no customer the whole ledger is loaded, and AgingAsync then splits it per customer
        // in memory.
        if (customerId is { } cid)
        {
            invoicesQ = invoicesQ.Where(s => s.CustomerId == cid);
            receiptsQ = receiptsQ.Where(r => r.CustomerId == cid);
            allocsQ = allocsQ.Where(a => a.CustomerId == cid);
        }

        var sales = await invoicesQ.ToListAsync(ct);

        // Invoices: sales charged to the account.
        var invoices = sales.Where(s => s.Kind == SaleKind.Sale).ToList();
        // Returns credited to the account.
        var creditNotes = sales.Where(s => s.Kind == SaleKind.Return && s.OnAccountAmount > 0).ToList();

        var receipts = await receiptsQ.ToListAsync(ct);
        var allocations = await allocsQ.ToListAsync(ct);

        return new Ledger(invoices, creditNotes, receipts, allocations);
    }

    /// <summary>Net amount the customer owes: invoices minus credit notes minus receipts.</summary>
    public async Task<decimal> BalanceAsync(Guid customerId, CancellationToken ct = default) =>
        (await LoadAsync(customerId, ct)).Balance;

    /// <summary>
    /// Outstanding on one invoice — what the counter asks for when the
    /// cashier types an invoice number into a set-off.
    /// </summary>
    public async Task<decimal> InvoiceOutstandingAsync(Guid customerId, Guid saleId, CancellationToken ct = default)
    {
        var l = await LoadAsync(customerId, ct);
        var inv = l.Invoices.FirstOrDefault(i => i.Id == saleId);
        // Returns 0 when the invoice is not among this customer's on-account invoices. For
        // example, a receivable of 300 with 120 already set off gives 180.
        return inv is null ? 0 : Ledger.Receivable(inv) - l.SettledOn(inv.Id);
    }

    /// <summary>Credit available: unapplied receipts plus unapplied credit notes.</summary>
    public async Task<decimal> AvailableCreditAsync(Guid customerId, CancellationToken ct = default)
    {
        var l = await LoadAsync(customerId, ct);
        // For example, a 500 receipt with 200 allocated plus an untouched 50 credit note gives
        // 350.
        return l.Sources().Sum(s => s.Unapplied);
    }

    /// <summary>
    /// The customer statement: every event in date order with a running
    /// balance, plus the outstanding invoices and unapplied credit.
    /// </summary>
    public async Task<CustomerAccountDto> AccountAsync(Guid customerId, CancellationToken ct = default)
    {
        // Query filters are bypassed, so the tenant is checked explicitly. An unknown id or
        // another tenant's customer throws before the ledger is loaded.
        var customer = await _db.Customers.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(c => c.TenantId == _ctx.TenantId && c.Id == customerId, ct)
            ?? throw new NotFoundException("Customer");

        var l = await LoadAsync(customerId, ct);
        var today = _clock.Today;

        // Days overdue count only when a due date exists and has passed, so a due date ten days
        // before today gives 10. An invoice with no due date shows 0 here, while AgingAsync falls
        // back to its sale date.
        var open = l.Open().Select(x => new OpenInvoiceDto(
            x.Item1.Id, x.Item1.DocumentNo, x.Item1.OccurredAtUtc, x.Item1.DueDate,
            x.Item1.GrandTotal, Ledger.Receivable(x.Item1), l.SettledOn(x.Item1.Id), x.Item2,
            x.Item1.DueDate is { } due && due < today ? today.DayNumber - due.DayNumber : 0)).ToList();

        // Sources that are fully used are left out, and the applied amount is derived as Amount
        // minus Unapplied.
        var credit = l.Sources().Where(s => s.Unapplied > 0)
            .Select(s => new CreditItemDto(s.Type, s.Id, s.DocumentNo, s.Date, s.Amount, s.Amount - s.Unapplied, s.Unapplied))
            .ToList();

        // Statement: invoices raise the balance; returns and receipts
        // lower it. Running balance carried oldest-first.
        var events = new List<(DateTime At, string Doc, string Desc, decimal Raises, decimal Lowers)>();
        // An invoice posts its receivable (on-account plus credit used) rather than its grand
        // total, so the statement adds up to the same figure as Ledger.Balance.
        foreach (var i in l.Invoices)
            events.Add((i.OccurredAtUtc, i.DocumentNo, "Credit invoice", Ledger.Receivable(i), 0));
        foreach (var c in l.CreditNotes)
            events.Add((c.OccurredAtUtc, c.DocumentNo, "Credit note (return)", 0, c.OnAccountAmount));
        // Receipts are dated by CreatedAtUtc rather than ReceiptDate, the same date Sources uses.
        foreach (var r in l.Receipts)
            events.Add((r.CreatedAtUtc, r.DocumentNo, $"Receipt · {r.Method}", 0, r.Amount));

        var statement = new List<StatementLineDto>();
        decimal running = 0;
        // OrderBy is stable, so events with the same timestamp keep the order they were added:
        // invoices, then credit notes, then receipts. For example, an invoice of 500 followed by a
        // receipt of 200 gives running balances of 500 and 300, and the last running value equals
        // l.Balance.
        foreach (var e in events.OrderBy(e => e.At))
        {
            running += e.Raises - e.Lowers;
            statement.Add(new StatementLineDto(e.At, e.Doc, e.Desc, e.Raises, e.Lowers, running));
        }

        // Invoices and credit notes are both sales with distinct ids, so ToDictionary cannot hit a
        // duplicate among them. Receipts are written with the indexer, which overwrites an
        // existing key instead of throwing.
        var names = l.Invoices.Concat(l.CreditNotes).ToDictionary(s => s.Id, s => s.DocumentNo);
        foreach (var r in l.Receipts) names[r.Id] = r.DocumentNo;

        // Allocations are listed newest first, and a source or invoice id that is not in the
        // loaded ledger is shown as "?".
        var allocations = l.Allocations.OrderByDescending(a => a.AllocatedAtUtc)
            .Select(a => new AllocationDto(a.Id,
                names.GetValueOrDefault(a.SourceId, "?"), names.GetValueOrDefault(a.InvoiceId, "?"),
                a.Amount, a.AllocatedAtUtc))
            .ToList();

        // The outstanding and unapplied totals are summed from the lists built above, while the
        // balance comes straight from the ledger.
        return new CustomerAccountDto(
            customer.Id, customer.Name, customer.CreditLimit, l.Balance,
            open.Sum(o => o.Outstanding), credit.Sum(c => c.Unapplied),
            open, credit, statement, allocations);
    }

    /// <summary>Receivables by age bucket for every customer with a balance.</summary>
    public async Task<IReadOnlyList<AgingRowDto>> AgingAsync(CancellationToken ct = default)
    {
        // The ledger is loaded once for all customers, and each customer's ledger is filtered from
        // these lists below.
        var l = await LoadAsync(null, ct);

        // Customers are gathered from invoices, credit notes and receipts. The load keeps only
        // sales that have a customer, so Value is present.
        var customerIds = l.Invoices.Select(s => s.CustomerId!.Value)
            .Concat(l.CreditNotes.Select(s => s.CustomerId!.Value))
            .Concat(l.Receipts.Select(r => r.CustomerId))
            .Distinct().ToList();

        // The lookup bypasses query filters but is limited to the current tenant. A customer not
        // found here still gets a row, with a null code and the name "?".
        var customers = await _db.Customers.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.TenantId == _ctx.TenantId && customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        var today = _clock.Today;
        var rows = new List<AgingRowDto>();

        foreach (var cid in customerIds)
        {
            var ledger = new Ledger(
                l.Invoices.Where(i => i.CustomerId == cid).ToList(),
                l.CreditNotes.Where(c => c.CustomerId == cid).ToList(),
                l.Receipts.Where(r => r.CustomerId == cid).ToList(),
                l.Allocations.Where(a => a.CustomerId == cid).ToList());

            // Days past due fall back to the sale date when there is no due date. Zero or less is
            // current, and the other buckets are 1–30, 31–60, 61–90 and above 90, so a due date 45
            // days ago lands in d60.
            decimal current = 0, d30 = 0, d60 = 0, d90 = 0, over = 0;
            foreach (var (inv, outstanding) in ledger.Open())
            {
                var due = inv.DueDate ?? DateOnly.FromDateTime(inv.OccurredAtUtc);
                var daysOver = today.DayNumber - due.DayNumber;

                if (daysOver <= 0) current += outstanding;
                else if (daysOver <= 30) d30 += outstanding;
                else if (daysOver <= 60) d60 += outstanding;
                else if (daysOver <= 90) d90 += outstanding;
                else over += outstanding;
            }

            decimal credit = ledger.Sources().Sum(s => s.Unapplied);

            // A customer is skipped only when the balance and the unused credit are both zero, so
            // a negative balance still gets a row.
            if (ledger.Balance == 0 && credit == 0) continue;

            customers.TryGetValue(cid, out var c);
            rows.Add(new AgingRowDto(cid, c?.Code, c?.Name ?? "?",
                ledger.Balance, current, d30, d60, d90, over, credit));
        }

        return rows.OrderByDescending(r => r.Balance).ToList();
    }

    // ---------------------------------------------------------------
    // Writes
    // ---------------------------------------------------------------

    /// <summary>
    /// Record a receipt from the customer. Explicit allocations are
    /// applied as given; otherwise, with auto-allocate on, it settles
    /// open invoices oldest-first.
    /// </summary>
    public async Task<CustomerReceipt> ReceivePaymentAsync(ReceiptRequest r, CancellationToken ct = default)
    {
        // Only positive amounts are accepted, and the method must be external, since on-account
        // and advance-credit are refused.
        if (r.Amount <= 0) throw new AppException("Amount must be greater than zero.");
        if (r.Method is PaymentMethod.OnAccount or PaymentMethod.AdvanceCredit)
            throw new AppException("A receipt must be cash, card, bank transfer or cheque/other.");

        // This existence check goes through the context's normal query filters, unlike the
        // customer lookups in the reads, which bypass them.
        if (!await _db.Customers.AnyAsync(c => c.Id == r.CustomerId, ct))
            throw new NotFoundException("Customer");
        var branch = await _db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == r.BranchId, ct)
            ?? throw new NotFoundException("Branch");

        // The receipt and its allocations are saved under one transaction. If allocating throws,
        // neither SaveChanges nor the commit is reached.
        await using var tx = await _db.BeginTransactionAsync(ct);

        // The amount is rounded with Money.Round before it becomes the pot for allocations. The
        // document number comes from a sequence keyed per branch and prefixed with "RCP-" and the
        // branch code.
        var receipt = new CustomerReceipt
        {
            TenantId = _ctx.TenantId,
            BranchId = branch.Id,
            CustomerId = r.CustomerId,
            ReceiptDate = r.Date,
            Method = r.Method,
            Amount = Money.Round(r.Amount),
            Reference = r.Reference,
            Note = r.Note,
            CreatedById = _ctx.UserId,
            CreatedAtUtc = _clock.UtcNow,
            DocumentNo = await _docs.NextAsync($"{branch.Id:N}:RCP", "RCP-" + branch.Code, ct),
        };
        // The receipt is only tracked at this point. The ledger loaded next reads the database
        // without tracking and so does not contain it, which is why receipt.Amount is passed as
        // the pot explicitly.
        _db.CustomerReceipts.Add(receipt);

        var l = await LoadAsync(r.CustomerId, ct);
        // Explicit allocations take precedence over auto-allocate, and with neither the whole
        // receipt stays as unapplied credit.
        if (r.Allocations is { Count: > 0 })
            Allocate(l, r.CustomerId, CreditSourceType.Receipt, receipt.Id, receipt.Amount, r.Allocations);
        else if (r.AutoAllocate)
            AllocateFifo(l, r.CustomerId, CreditSourceType.Receipt, receipt.Id, receipt.Amount);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return receipt;
    }

    /// <summary>
    /// Settle invoices with an unapplied receipt or credit note. The
    /// allocations may not exceed what the source still has unapplied.
    /// </summary>
    public async Task SetOffAsync(SetOffRequest r, CancellationToken ct = default)
    {
        var l = await LoadAsync(r.CustomerId, ct);
        var source = l.Sources().FirstOrDefault(s => s.Id == r.SourceId && s.Type == r.SourceType);
        // When nothing matches, FirstOrDefault on a value tuple returns the default tuple, whose
        // Id is Guid.Empty, so that is the not-found test. Matching both id and type limits the
        // source to this customer's loaded ledger.
        if (source.Id == Guid.Empty) throw new NotFoundException("Receipt or credit note");

        await using var tx = await _db.BeginTransactionAsync(ct);
        // The source's current unapplied amount caps the total, and Allocate also limits each line
        // to what its invoice still owes.
        Allocate(l, r.CustomerId, r.SourceType, r.SourceId, source.Unapplied, r.Allocations);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>Apply every unapplied pot to open invoices, oldest invoice first.</summary>
    public async Task<decimal> AutoSetOffAsync(Guid customerId, CancellationToken ct = default)
    {
        var l = await LoadAsync(customerId, ct);
        await using var tx = await _db.BeginTransactionAsync(ct);

        decimal total = 0;
        // Sources are taken oldest first and snapshotted with ToList. The ledger is not refreshed
        // between sources, so AllocateFifo sees earlier sources' pending rows through the change
        // tracker. For example, with one invoice owing 100 and pots of 60 and 80, the first
        // applies 60 and the second sees 40 left, applies 40 and keeps 40 unapplied.
        foreach (var s in l.Sources().Where(s => s.Unapplied > 0).ToList())
            total += AllocateFifo(l, customerId, s.Type, s.Id, s.Unapplied);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return total;
    }

    public async Task ReverseAllocationAsync(Guid allocationId, CancellationToken ct = default)
    {
        var allocation = await _db.CustomerAllocations.FirstOrDefaultAsync(x => x.Id == allocationId && !x.IsReversed, ct)
                         ?? throw new NotFoundException("Allocation");
        // Only the flag changes, and because the load ignores reversed rows, the invoice reopens
        // and the source gets the amount back as unapplied. An unknown or already reversed id
        // throws.
        allocation.IsReversed = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task VoidReceiptAsync(Guid receiptId, CancellationToken ct = default)
    {
        var receipt = await _db.CustomerReceipts.FirstOrDefaultAsync(x => x.Id == receiptId && !x.IsVoided, ct)
                      ?? throw new NotFoundException("Receipt");
        receipt.IsVoided = true;

        // The receipt's live allocations are reversed in the same save, so the invoices it settled
        // reopen. The voided receipt also drops out of Balance, which raises the balance by its
        // amount.
        var allocations = await _db.CustomerAllocations
            .Where(a => a.SourceId == receiptId && !a.IsReversed)
            .ToListAsync(ct);
        foreach (var a in allocations) a.IsReversed = true;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Called from the sale posting flow. Customer credit spent on a sale
    /// is set off against that sale. A return credited to the account
    /// settles the original invoice, up to what it still owes.
    /// </summary>
    public async Task OnSalePostedAsync(Sale sale, CancellationToken ct = default)
    {
        // A sale without a customer has no account to update.
        if (sale.CustomerId is not { } cid) return;

        // No SaveChanges here: sale posting persists the allocation rows
        // itself, which keeps the whole operation in its caller's one
        // transaction.
        if (sale.Kind == SaleKind.Sale && sale.CustomerCreditUsed > 0)
        {
            // Pots spent at the counter become set-offs against this invoice.
            var l = await LoadAsync(cid, ct);
            // The total unapplied credit is checked before any row is added, so a shortfall throws
            // without leaving partial allocations.
            var available = l.Sources().Sum(s => s.Unapplied);
            if (available < sale.CustomerCreditUsed)
                throw new AppException($"Customer credit available is only {available:N2}.");

            var remaining = sale.CustomerCreditUsed;
            // Pots are used oldest first. For example, 150 of credit used against pots of 100 and
            // 80 takes all 100 from the first and 50 from the second. These amounts are not
            // rounded.
            foreach (var s in l.Sources().Where(s => s.Unapplied > 0))
            {
                if (remaining <= 0) break;
                var apply = Math.Min(remaining, s.Unapplied);
                AddAllocation(cid, s.Type, s.Id, sale.Id, apply);
                remaining -= apply;
            }
        }
        else if (sale.Kind == SaleKind.Return && sale.OnAccountAmount > 0
                 && sale.ReturnOfSaleId is { } originalId)
        {
            var l = await LoadAsync(cid, ct);
            var invoice = l.Invoices.FirstOrDefault(i => i.Id == originalId);
            // A return whose original sale is not among the customer's on-account invoices adds no
            // allocation, and the credit note then stays fully unapplied.
            if (invoice is null) return;

            // Only what the original invoice still owes is settled. For example, a receivable of
            // 300 with 250 settled and an 80 on-account return allocates 50 and leaves 30
            // unapplied on the credit note.
            var settle = Math.Min(Ledger.Receivable(invoice) - l.SettledOn(invoice.Id), sale.OnAccountAmount);
            if (settle > 0)
                AddAllocation(cid, CreditSourceType.Return, sale.Id, invoice.Id, settle);
        }
    }

    // ---------------------------------------------------------------
    // Core
    // ---------------------------------------------------------------

    private void Allocate(
        Ledger ledger,
        Guid customerId,
        CreditSourceType type,
        Guid sourceId,
        decimal available,
        IReadOnlyList<AllocationInput> items)
    {
        // This is a working copy of each open invoice's outstanding amount, reduced as lines are
        // applied so that repeated lines for one invoice cannot overpay it together. Unlike
        // AllocateFifo, it does not look at the change tracker.
        var open = ledger.Open().ToDictionary(x => x.Invoice.Id, x => x.Outstanding);
        decimal total = 0;

        // Zero lines are skipped. A negative line, an invoice not open for this customer, or a
        // line above what remains throws. For example, with 100 outstanding and two lines of 60,
        // the second line sees 40 left and throws.
        foreach (var item in items.Where(i => i.Amount != 0))
        {
            if (item.Amount < 0) throw new AppException("Allocation amounts must be positive.");
            if (!open.TryGetValue(item.InvoiceId, out var outstanding))
                throw new AppException("An invoice in the set-off is not open for this customer.");
            if (item.Amount > outstanding)
                throw new AppException($"Allocation {item.Amount:N2} is more than the {outstanding:N2} outstanding.");

            total += item.Amount;
            // The stored amount is rounded, while the running total and the working copy use the
            // amount as given.
            AddAllocation(customerId, type, sourceId, item.InvoiceId, Money.Round(item.Amount));
            open[item.InvoiceId] = outstanding - item.Amount;
        }

        // The total is checked only after every line has been added. A throw here still comes
        // before any caller's SaveChanges.
        if (total > available)
            throw new AppException($"Allocations total {total:N2} but only {available:N2} is available.");
    }

    /// <summary>
    /// Pays invoices oldest-first from a pot of money. Allocates out of
    /// the same DbContext the caller is persisting with, and reads
    /// pending allocations through its change tracker so two allocations
    /// in the same unsaved batch don't both believe the invoice is open.
    /// </summary>
    private decimal AllocateFifo(Ledger ledger, Guid customerId, CreditSourceType type, Guid sourceId, decimal amount)
    {
        decimal remaining = amount;

        // Open() orders invoices by due date, falling back to the sale date, then by sale time.
        // ToList fixes that list while allocations are added.
        foreach (var (invoice, open) in ledger.Open().ToList())
        {
            if (remaining <= 0) break;

            // This subtracts the invoice's non-reversed allocations in the change tracker, which
            // covers rows added earlier in the same unsaved batch that the loaded ledger does not
            // contain.
            var already = _db.CustomerAllocations.Local
                .Where(a => a.InvoiceId == invoice.Id && !a.IsReversed)
                .Sum(a => a.Amount);

            var outstanding = open - already;
            if (outstanding <= 0) continue;

            // For example, a pot of 250 against invoices owing 100 and 200 applies 100, then 150.
            var apply = Math.Min(remaining, outstanding);
            AddAllocation(customerId, type, sourceId, invoice.Id, apply);
            remaining -= apply;
        }

        // Returns the amount applied, and whatever is left stays unapplied on the source.
        return amount - remaining;
    }

    /// <summary>
    /// The row is only tracked, and the caller's SaveChanges persists it. Tenant, user and
    /// timestamp come from the current context and the clock.
    /// </summary>
    private void AddAllocation(Guid customerId, CreditSourceType type, Guid sourceId, Guid invoiceId, decimal amount) =>
        _db.CustomerAllocations.Add(new CustomerAllocation
        {
            TenantId = _ctx.TenantId,
            CustomerId = customerId,
            SourceType = type,
            SourceId = sourceId,
            InvoiceId = invoiceId,
            Amount = amount,
            AllocatedAtUtc = _clock.UtcNow,
            CreatedById = _ctx.UserId,
        });

    /// <summary>
    /// The customer's receivables history loaded in one shot: every
    /// invoice charged to the account, every return credited to it,
    /// every receipt, and every set-off between them.
    /// </summary>
    private sealed record Ledger(
        List<Sale> Invoices,
        List<Sale> CreditNotes,
        List<CustomerReceipt> Receipts,
        List<CustomerAllocation> Allocations)
    {
        /// <summary>
        /// What an invoice put on the receivables: its on-account portion
        /// plus the customer credit spent on it.
        /// </summary>
        public static decimal Receivable(Sale s) => s.OnAccountAmount + s.CustomerCreditUsed;

        /// <summary>
        /// The loaded allocations exclude reversed rows, so this is the amount currently set off
        /// against the invoice.
        /// </summary>
        public decimal SettledOn(Guid invoiceId) =>
            Allocations.Where(a => a.InvoiceId == invoiceId).Sum(a => a.Amount);

        /// <summary>
        /// Allocations are matched by source id alone, with receipts and credit notes sharing one
        /// id space. Sources computes Unapplied as Amount minus this, so a 500 receipt with
        /// allocations of 200 and 100 has 200 left.
        /// </summary>
        public decimal AppliedFrom(Guid sourceId) =>
            Allocations.Where(a => a.SourceId == sourceId).Sum(a => a.Amount);

        /// <summary>Receivables minus what receipts and returns have put back.</summary>
        public decimal Balance =>
            Invoices.Sum(Receivable) - CreditNotes.Sum(c => c.OnAccountAmount) - Receipts.Sum(r => r.Amount);

        /// <summary>Open invoices with how much each one still owes, oldest due first.</summary>
        public IEnumerable<(Sale Invoice, decimal Outstanding)> Open() =>
            Invoices.Select(i => (Invoice: i, Outstanding: Receivable(i) - SettledOn(i.Id)))
                .Where(x => x.Outstanding > 0)
                .OrderBy(x => x.Invoice.DueDate ?? DateOnly.FromDateTime(x.Invoice.OccurredAtUtc))
                .ThenBy(x => x.Invoice.OccurredAtUtc);

        /// <summary>Money the customer has put down and not yet used.</summary>
        public IEnumerable<(CreditSourceType Type, Guid Id, string DocumentNo, DateTime Date, decimal Amount, decimal Unapplied)>
            Sources() =>
                CreditNotes.Select(c => (CreditSourceType.Return, c.Id, c.DocumentNo, c.OccurredAtUtc, c.OnAccountAmount,
                        c.OnAccountAmount - AppliedFrom(c.Id)))
                    .Concat(Receipts.Select(r => (CreditSourceType.Receipt, r.Id, r.DocumentNo, r.CreatedAtUtc, r.Amount,
                        r.Amount - AppliedFrom(r.Id))))
                    .OrderBy(x => x.Item4);
    }
}
