/*
 * Manages a tenant's quotations, which are priced offers that touch neither stock nor cash.
 * Listing pages through quotations 50 at a time, newest first, and flags each row as expired
 * against today's date. Saving either creates a quotation with its own document number or edits an
 * open one; in both cases it rebuilds every line inside a transaction and then recomputes the
 * totals. Statuses are set by hand, except Invoiced, which only conversion sets before it hands
 * the quoted lines to the invoice service.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Quotations — priced offers with no stock or cash effect. One can convert to
/// an invoice at the quoted prices; an expired, already-invoiced or cancelled
/// quotation cannot.
/// </summary>
public sealed class QuotationService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly TenantSettingsProvider _settings;
    /// <summary>
    /// Issues the QT document numbers that new quotations receive.
    /// </summary>
    private readonly DocumentNumberService _docs;
    /// <summary>
    /// Builds the actual sale when a quotation is converted.
    /// </summary>
    private readonly InvoiceService _invoices;
    /// <summary>
    /// Its IsCloud flag decides whether quotation numbers are counted per terminal or per branch.
    /// </summary>
    private readonly PosHostOptions _host;

    public QuotationService(IAppDbContext db, ICurrentContext ctx, IClock clock,
                            TenantSettingsProvider settings, DocumentNumberService docs,
                            InvoiceService invoices, PosHostOptions host)
    { _db = db; _ctx = ctx; _clock = clock; _settings = settings; _docs = docs; _invoices = invoices; _host = host; }

    public async Task<PagedResult<QuotationRow>> ListAsync(
        QuotationStatus? status, string? q, int page, CancellationToken ct = default)
    {
        // A page of zero or less is treated as page 1.
        page = Math.Max(1, page);
        var query = _db.Quotations.AsNoTracking();
        if (status is { } st) query = query.Where(x => x.Status == st);
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The search text matches anywhere in the document number or the customer name.
            var like = $"%{q}%";
            query = query.Where(x => EF.Functions.Like(x.DocumentNo, like)
                                  || (x.CustomerName != null && EF.Functions.Like(x.CustomerName.ToLower(), like.ToLower())));
        }
        // The count is taken before paging, so the total covers every match and not just this
        // page.
        var total = await query.CountAsync(ct);
        // Today is read once, so every row on the page is judged for expiry against the same date.
        var today = _clock.Today;
        // With a page size of 50, page 3 skips 100 rows and takes rows 101 to 150.
        var rows = await query.OrderByDescending(x => x.CreatedAtUtc).Skip((page - 1) * 50).Take(50).ToListAsync(ct);
        return new PagedResult<QuotationRow>(rows.Select(x => new QuotationRow(
            x.Id, x.DocumentNo, x.QuoteDate, x.ValidUntil, x.CustomerName, x.GrandTotal,
            x.Status, x.IsExpired(today), x.ConvertedSaleId)).ToList(), page, 50, total);
    }

    /// <summary>
    /// Loads a read-only quotation with its lines, or null when the id is unknown.
    /// </summary>
    public Task<Quotation?> GetAsync(Guid id, CancellationToken ct = default) =>
        _db.Quotations.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);

    /// <summary>Create, or edit one that is neither invoiced nor cancelled.</summary>
    public async Task<Guid> SaveAsync(QuotationRequest r, CancellationToken ct = default)
    {
        // Rejects an empty request before any database work is done.
        if (r.Lines.Count == 0) throw new AppException("Add at least one item.", 400);

        var tenant = await _settings.GetAsync(ct);
        var branch = await _db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == r.BranchId, ct)
                     ?? throw new NotFoundException("Branch");
        // A validity date equal to today is still accepted; only earlier dates are refused.
        if (r.ValidUntil < _clock.Today) throw new AppException("'Valid until' is in the past.", 400);

        // The customer's name is copied onto the quotation, and it stays null when no customer is
        // given.
        string? customerName = null;
        if (r.CustomerId is { } cid)
        {
            var cust = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cid, ct)
                       ?? throw new NotFoundException("Customer");
            customerName = cust.Name;
        }

        // Lines without an explicit price take the branch price, or else the
        // product's selling price.
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        // If a branch has several price rows for one product, the first row returned is the one
        // used.
        var branchPrices = (await _db.BranchPrices.AsNoTracking()
            .Where(bp => bp.BranchId == branch.Id && ids.Contains(bp.ProductId)).ToListAsync(ct))
            .GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.First().Price);

        // The transaction wraps the edit's line removal, the new number and the save, so a failure
        // leaves nothing half-written.
        await using var tx = await _db.BeginTransactionAsync(ct);

        Quotation q;
        if (r.Id is { } id)
        {
            q = await _db.Quotations.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Quotation");
            // Drafts, sent quotations and expired quotations can still be edited.
            if (q.Status is QuotationStatus.Invoiced or QuotationStatus.Cancelled)
                throw new AppException($"Quotation {q.DocumentNo} is {q.Status.ToString().ToLowerInvariant()} and cannot be changed.", 400);

            // Old lines are deleted and rebuilt from the request, so line numbers start again at
            // 1.
            _db.QuotationLines.RemoveRange(q.Lines);
            q.Lines = [];
        }
        else
        {
            // Quotations keep their own number sequence and "QT-" prefix, per
            // terminal when running on a terminal, otherwise per branch.
            q = new Quotation
            {
                TenantId = _ctx.TenantId,
                BranchId = branch.Id,
                QuoteDate = _clock.Today,
                Status = QuotationStatus.Draft,
                CreatedById = _ctx.UserId,
                CreatedAtUtc = _clock.UtcNow,
                DocumentNo = !_host.IsCloud && _ctx.TerminalId is { } qtid
                    ? await _docs.NextAsync($"{qtid:N}:QT",
                        "QT-" + branch.Code + "-" + (await _db.Terminals.AsNoTracking().Where(t => t.Id == qtid).Select(t => t.Code).FirstOrDefaultAsync(ct) ?? "T"), ct)
                    : await _docs.NextAsync($"{branch.Id:N}:QT", "QT-" + branch.Code, ct),
            };
            // When a terminal has no code, the number prefix ends in "T".
            _db.Quotations.Add(q);
        }

        // These fields are set on both paths, so an edit can also change the branch and customer
        // while the document number stays the same.
        q.BranchId = branch.Id;
        q.CustomerId = r.CustomerId;
        q.CustomerName = customerName;
        q.ValidUntil = r.ValidUntil;
        q.Note = r.Note;

        var lineNo = 0;
        foreach (var lr in r.Lines)
        {
            // A product id that is missing from the loaded products fails the whole save.
            if (!products.TryGetValue(lr.ProductId, out var p)) throw new NotFoundException("Product");
            if (lr.Quantity <= 0) throw new AppException($"Quantity for {p.Name} must be greater than zero.", 400);
            // When decimals are not allowed, a quantity of 2.5 fails and 2.0 passes.
            if (!p.AllowDecimalQty && lr.Quantity != decimal.Truncate(lr.Quantity))
                throw new AppException($"{p.Name} is sold in whole {p.Unit}.", 400);

            // An explicit price wins over the others; with no explicit price, a branch price of
            // 9.50 beats the product's own selling price.
            var unitPrice = lr.UnitPrice ?? (branchPrices.TryGetValue(p.Id, out var bpx) ? bpx : p.SellingPrice);
            // For 2 units at 10, the discount may be anywhere from 0 to 20.
            if (lr.Discount < 0 || lr.Discount > lr.Quantity * unitPrice) throw new AppException($"Invalid discount on {p.Name}.", 400);

            var line = new QuotationLine
            {
                QuotationId = q.Id, LineNo = ++lineNo,
                ProductId = p.Id, Description = p.Name, Quantity = lr.Quantity,
                UnitPrice = unitPrice, DiscountAmount = Money.Round(lr.Discount), TaxRate = p.TaxRate,
            };
            _db.QuotationLines.Add(line);
            // This keeps the line from appearing twice in the collection.
            if (!q.Lines.Contains(line)) q.Lines.Add(line);
        }
        // Totals are recomputed from the rebuilt lines using the tenant's setting for whether
        // prices include tax.
        q.Recalculate(tenant.PricesIncludeTax);

        // Saving happens before the commit, so the changes become visible only once both succeed.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return q.Id;
    }

    /// <summary>Draft, sent and cancelled are set by hand — <c>Invoiced</c> comes from converting.</summary>
    public async Task SetStatusAsync(Guid id, QuotationStatus status, CancellationToken ct = default)
    {
        // Any other target status, Invoiced included, is refused here.
        if (status is not (QuotationStatus.Draft or QuotationStatus.Sent or QuotationStatus.Cancelled))
            throw new AppException("Use Convert to turn a quotation into an invoice.", 400);

        var q = await _db.Quotations.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Quotation");
        // A cancelled quotation can be reopened as draft or sent, but an invoiced one cannot
        // change.
        if (q.Status == QuotationStatus.Invoiced) throw new AppException("This quotation is already invoiced.", 400);
        q.Status = status;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Turns a quotation into an invoice with the quoted lines, prices and
    /// discounts, linked back to the quotation.
    /// </summary>
    public async Task<CheckoutResult> ConvertAsync(Guid id, ConvertQuotationRequest r, CancellationToken ct = default)
    {
        var q = await _db.Quotations.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Quotation");
        if (q.Status == QuotationStatus.Invoiced) throw new AppException("Already invoiced.", 400);
        if (q.Status == QuotationStatus.Cancelled) throw new AppException("A cancelled quotation cannot be invoiced.", 400);
        // The expiry check runs last, so an invoiced or cancelled quotation reports that state
        // rather than its expiry.
        if (q.IsExpired(_clock.Today)) throw new AppException($"Quotation expired on {q.ValidUntil:dd MMM yyyy}. Edit 'valid until' to re-quote.", 400);

        // A version 7 GUID is ordered by time; the same value is stored on the quotation and
        // passed to the invoice as its idempotency key.
        var idempotencyKey = Guid.CreateVersion7();

        // The status change is tracked before the invoice is created, so it is
        // saved together with it.
        q.Status = QuotationStatus.Invoiced;
        q.ConvertedSaleId = idempotencyKey;

        // Lines are sent in their quoted order and carry their stored prices and discounts, so
        // current catalog prices are not used.
        return await _invoices.CreateAsync(new InvoiceRequest(
            q.BranchId, q.CustomerId,
            q.Lines.OrderBy(l => l.LineNo)
                .Select(l => new InvoiceLineInput(l.ProductId, l.Quantity, l.UnitPrice, l.DiscountAmount))
                .ToList(),
            r.Method, r.AdvancePaid, r.AdvanceMethod, r.UseCustomerCredit, r.Reference,
            Note: "From quotation " + q.DocumentNo,
            QuotationId: q.Id, ClientId: idempotencyKey), ct);
    }
}
