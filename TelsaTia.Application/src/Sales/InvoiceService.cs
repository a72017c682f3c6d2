/*
 * Creates back-office sales invoices and sales returns by building a CheckoutRequest and passing
 * it to CheckoutService.CheckoutAsync, so both use the same write path as the till. Each write
 * first checks a permission and validates its input. It then gets a browser terminal session for
 * the signed-in user through BackOfficeTillAsync and passes that session's id as TerminalId.
 * GetReturnableAsync loads an original sale read-only, and ToReturnableAsync combines it with
 * quantities already returned, product decimal flags, batch numbers and, in cloud mode, the
 * invoice's outstanding balance. CreateReturnAsync maps the chosen original lines back to their
 * products and batches and leaves pricing to checkout.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Sales invoices and sales returns — the back-office face of the same <see cref="CheckoutService"/>
/// that serves the till.
/// No new write path: an invoice is a checkout arriving from the browser, and a sales return is a
/// checkout that points at an existing sale. Two screens, one service.
/// </summary>
public sealed class InvoiceService(
    IAppDbContext db,
    ICurrentContext ctx,
    CheckoutService checkout,
    TerminalService terminals,
    ReceivablesService receivables,
    PosHostOptions host,
    PermissionService perms)
{
    // ============================================================================================
    // Invoice — create a tax invoice at the desk
    // ============================================================================================

    /// <summary>
    /// A back-office invoice: one real till session, opened once for the signed-in user (not per
    /// checkout). Payment is cash, card or bank transfer, or credit — with an optional advance
    /// slice paid up front and the rest on the customer's account.
    /// Use <see cref="TelsaTia.Contracts.CheckoutRequest.QuotationId"/> to invoice a booked quotation.
    /// </summary>
    public async Task<CheckoutResult> CreateAsync(InvoiceRequest r, CancellationToken ct = default)
    {
        // The permission is checked before any of the request is examined.
        await perms.RequireAsync(TelsaTia.Domain.Tenancy.Permission.InvoicesManage, ct);
        if (r.Lines.Count == 0) throw new AppException("Add at least one item.", 400);
        // Only these four methods are accepted, and any other PaymentMethod value is rejected with
        // a 400.
        if (r.Method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Credit or PaymentMethod.BankTransfer))
            throw new AppException("Choose cash, card, bank transfer or credit.", 400);
        // Credit leaves the balance on a customer's account, so a credit invoice without a
        // customer id is refused.
        if (r.Method == PaymentMethod.Credit && r.CustomerId is null)
            throw new AppException("A credit invoice needs a customer.", 400);
        // A zero advance is allowed and simply adds no payment. AdvancePaid is only used when
        // Method is Credit.
        if (r.AdvancePaid < 0) throw new AppException("Advance cannot be negative.", 400);

        // The session is resolved after all validation, so a rejected request never reaches the
        // terminal lookup.
        var session = await BackOfficeTillAsync(r.BranchId, ct);

        // For cash, card and bank transfer the list stays empty, and the payment is described only
        // by Method and Reference in the options. For example, a credit invoice with a 200 cash
        // advance yields one 200 cash payment.
        var payments = new List<CheckoutPaymentRequest>();
        // Partial advance on a credit invoice: cash (or card) for that slice; the rest is on account.
        if (r.Method == PaymentMethod.Credit && r.AdvancePaid > 0m)
            payments.Add(new CheckoutPaymentRequest(r.AdvanceMethod, r.AdvancePaid, r.Reference));

        // A missing ClientId is replaced by a new version-7 Guid, and a supplied one passes
        // through unchanged. The prescription fields are null, and the customer comes only from
        // CustomerId.
        var request = new CheckoutRequest(
            r.ClientId ?? Guid.CreateVersion7(), SaleKind.Sale, ReturnOfSaleId: null,
            OrderType: TelsaTia.Domain.Sales.OrderType.Sale, TableId: null, CustomerId: r.CustomerId,
            PrescriptionNo: null, PrescriberName: null, PatientName: null, Note: r.Note,
            Lines: r.Lines.Select(l => new CheckoutLineRequest(
                l.ProductId, l.Quantity, l.UnitPrice, l.Discount, l.BatchId,
                SerialNo: l.SerialNo)).ToList(),
            Payments: payments, HeldOrderId: null,
            QuotationId: r.QuotationId,    // book the invoice off the quotation's stock
            BillDiscountPercent: r.BillDiscountPercent, BillDiscountAmount: r.BillDiscountAmount);

        // The back-office session id stands in as the terminal for this checkout.
        return await checkout.CheckoutAsync(request, new CheckoutOptions(
            BranchId: r.BranchId, TerminalId: session,
            SettleRemainderAs: r.Method, RemainderReference: r.Reference, ApplyCustomerCredit: r.UseCustomerCredit), ct);
    }

    // ============================================================================================
    // Sales return
    // ============================================================================================

    /// <summary>
    /// What can be returned against an invoice by document number, and what is left of
    /// each line once earlier returns are taken out.
    /// </summary>
    public async Task<ReturnableSaleDto> GetReturnableAsync(string documentNo, CancellationToken ct = default)
    {
        // The number is upper-cased before the query, so a lower-case entry still matches the
        // stored document number.
        var no = Guard.Required(documentNo, "Invoice number").ToUpperInvariant();
        // Only Kind Sale is matched, so a return's document number is not found here. The
        // not-found message adds "on this till" when the host is not cloud.
        var sale = await db.Sales.AsNoTracking()
                       .Include(s => s.Lines)
                       .Include(s => s.Payments)
                       .FirstOrDefaultAsync(s => s.DocumentNo == no && s.Kind == SaleKind.Sale, ct)
                   ?? throw new AppException(
                       $"Invoice {no} was not found{(host.IsCloud ? "" : " on this till")}.", 404);
        return await ToReturnableAsync(sale, ct);
    }

    /// <summary>
    /// What can be returned against an invoice by id (POS bill-history return path),
    /// and what is left of each line once earlier returns are taken out.
    /// </summary>
    public async Task<ReturnableSaleDto> GetReturnableAsync(Guid saleId, CancellationToken ct = default)
    {
        // This is the same lookup keyed by sale id, and it reports not-found through
        // NotFoundException instead of a 404 AppException.
        var sale = await db.Sales.AsNoTracking()
                       .Include(s => s.Lines)
                       .Include(s => s.Payments)
                       .FirstOrDefaultAsync(s => s.Id == saleId && s.Kind == SaleKind.Sale, ct)
                   ?? throw new NotFoundException("Invoice");
        return await ToReturnableAsync(sale, ct);
    }

    private async Task<ReturnableSaleDto> ToReturnableAsync(Sale sale, CancellationToken ct)
    {
        // The result is keyed by original line id, which the line mapping below looks up.
        var returned = await checkout.ReturnedQuantitiesAsync(sale.Id, ct);

        var productIds = sale.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Default query filters are bypassed, so the tenant condition is applied explicitly. A
        // product missing from the map later reads as false for decimal quantities.
        var decimals = await db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.TenantId == ctx.TenantId && productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.AllowDecimalQty, ct);

        // Only lines that carry a batch contribute ids, and each id is fetched once.
        var batchIds = sale.Lines.Where(l => l.BatchId.HasValue).Select(l => l.BatchId!.Value).Distinct().ToList();
        var batchNos = await db.Batches.AsNoTracking().IgnoreQueryFilters()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.BatchNo, ct);

        // The outstanding amount stays null unless the host is cloud, the sale has a customer and part of it
        // went on account. In that case it holds the receivables figure still outstanding for this
        // invoice.
        decimal? outstanding = null;
        if (host.IsCloud && sale.CustomerId is { } customerId && sale.OnAccountAmount > 0m)
            outstanding = await receivables.InvoiceOutstandingAsync(customerId, sale.Id, ct);

        var lines = sale.Lines.OrderBy(l => l.LineNo).Select(l =>
        {
            // A line with no earlier returns is absent from the map, so already stays 0.
            returned.TryGetValue(l.Id, out var already);
            // Remaining is clamped at zero. Sold 5 with 3 returned gives 2, and any over-return
            // shows 0 rather than a negative. Per-unit discount example: DiscountAmount 10 and
            // BillDiscount 5 over quantity 3 gives 5.0000, and a zero quantity avoids the
            // division.
            return new ReturnableLineDto(
                l.Id, l.ProductId, l.Description,
                l.BatchId, l.BatchId is { } bid ? batchNos.GetValueOrDefault(bid) : null,
                l.Quantity, already, Math.Max(0m, l.Quantity - already),
                // Informational only — the per-unit discount includes the line's bill-discount share.
                l.UnitPrice,
                l.Quantity == 0 ? 0m : Math.Round((l.DiscountAmount + l.BillDiscount) / l.Quantity, 4),
                l.TaxRate,
                decimals.GetValueOrDefault(l.ProductId));
        }).ToList();

        return new ReturnableSaleDto(
            sale.Id, sale.DocumentNo, sale.OccurredAtUtc, sale.CustomerId, sale.CustomerName, sale.GrandTotal,
            sale.OnAccountAmount, outstanding, lines);
    }

    /// <summary>
    /// Records a sales return against an existing sale. Refund methods are <b>cash</b>, <b>card</b>,
    /// <b>bank transfer</b>, or credit note.
    /// </summary>
    public async Task<CheckoutResult> CreateReturnAsync(ReturnRequest r, CancellationToken ct = default)
    {
        // Permission comes first, then the reason, the quantities and the refund method are each
        // checked in turn.
        await perms.RequireAsync(TelsaTia.Domain.Tenancy.Permission.ReturnsManage, ct);
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new AppException("Give a reason for the return.", 400);
        // Lines with zero or negative quantity are dropped silently. Only if none remain is the
        // request refused.
        var lines = r.Lines.Where(l => l.Quantity > 0m).ToList();
        if (lines.Count == 0) throw new AppException("Enter a quantity for at least one item.", 400);
        if (r.RefundMethod is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Credit or PaymentMethod.BankTransfer))
            throw new AppException("Refund by cash, card, bank transfer or credit note.", 400);

        // The original is loaded with its lines so each return line can be resolved to a product
        // and batch.
        var original = await db.Sales.AsNoTracking().Include(s => s.Lines)
                           .FirstOrDefaultAsync(s => s.Id == r.OriginalSaleId && s.Kind == SaleKind.Sale, ct)
                       ?? throw new NotFoundException("Invoice");

        // Without an explicit branch, the return is booked at the original sale's branch.
        var branchId = r.BranchId ?? original.BranchId;
        var session = await BackOfficeTillAsync(branchId, ct);

        // The customer is taken from the original sale, and the reason is passed positionally
        // after QuotationId.
        var request = new CheckoutRequest(
            r.ClientId ?? Guid.CreateVersion7(), SaleKind.Return, original.Id,
            OrderType: TelsaTia.Domain.Sales.OrderType.Sale, TableId: null, CustomerId: original.CustomerId,
            PrescriptionNo: null, PrescriberName: null, PatientName: null, Note: null,
            // No prices here — the server computes each line's refund from the original sale.
            Lines: lines.Select(l =>
            {
                // Every return line must name a line of this original sale. One unknown id aborts
                // the whole request with a 400 before checkout runs.
                var src = original.Lines.FirstOrDefault(x => x.Id == l.LineId)
                          ?? throw new AppException("Unknown invoice line.", 400);
                // ReturnOfLineId ties the returned quantity to the sold line, and a null UnitPrice
                // with zero discount leaves the refund amount to checkout.
                return new CheckoutLineRequest(
                    src.ProductId, l.Quantity, UnitPrice: null, Discount: 0m, src.BatchId,
                    ReturnOfLineId: src.Id);
            }).ToList(),
            Payments: Array.Empty<CheckoutPaymentRequest>(), // payments ride on the method below
            HeldOrderId: null, QuotationId: null,
            r.Reason,
            BillDiscountPercent: null, BillDiscountAmount: null);

        // The refund method travels as SettleRemainderAs with no reference.
        return await checkout.CheckoutAsync(request, new CheckoutOptions(
            BranchId: branchId, TerminalId: session,
            SettleRemainderAs: r.RefundMethod), ct);
    }

    // --- plumbing ---------------------------------------------------------------------------------

    private async Task<Guid> BackOfficeTillAsync(Guid branchId, CancellationToken ct)
    {
        // Without a signed-in user the call fails with 401 before any terminal lookup.
        var user = ctx.UserId ?? throw new AppException("Sign in first.", 401);
        // The session is resolved for this user and branch pair, and only its id is used by the
        // callers.
        var session = await terminals.EnsureBrowserTerminalAsync(user, branchId, ct);
        return session.Id;
    }
}
