/*
 * Runs the staff paperwork forms at the till: goods received from a supplier, outgoing and
 * incoming branch transfers, quotations and invoices. Every handler, GET or POST, first passes a
 * tenant feature check, and a GET loads the lists the page shows. Each POST handler turns the
 * free-text Lines box into product, quantity and optional cost tuples and passes its work to
 * RunAsync. RunAsync claims the form token in a process-wide dictionary, runs the work, and
 * redirects with a flash message. On failure it releases the token and re-renders the same tab
 * with the error.
 */
using System.Globalization;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Masters;
using TelsaTia.Application.Purchasing;
using TelsaTia.Application.Sales;
using TelsaTia.Application.Sync;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Sales;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.PosUi.Pages.Pos;

/// <summary>
/// Staff paperwork from the till: receiving goods off a supplier, moving
/// stock between branches, quotations and invoices.
///
/// Errors are shown back on the same form and never thrown to the browser.
/// </summary>
[Authorize]
public sealed class DocsModel : PageModel
{
    // A browser that paused on the last page and hits Back + post again
    // must not create the same transfer twice. The form token is single use;
    // this keeps that promise once the page is rebuilt server-side.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, DateTime> Used = new();

    readonly ICurrentContext ctx;
    readonly IAppDbContext db;
    readonly OfflineDocService docs;
    readonly ProductLookupService products;
    readonly SupplierService suppliers;
    readonly BranchService branches;
    readonly PosHostOptions host;
    readonly CheckoutService checkout;
    readonly TelsaTia.Application.Common.TenantSettingsProvider tenantFeatures;
    public DocsModel(ICurrentContext ctx, IAppDbContext db, OfflineDocService docs,
        ProductLookupService products, SupplierService suppliers,
        BranchService branches, PosHostOptions host, CheckoutService checkout,
        TelsaTia.Application.Common.TenantSettingsProvider tenantFeatures)
        { this.ctx = ctx; this.db = db; this.docs = docs; this.products = products;
          this.suppliers = suppliers; this.branches = branches; this.host = host;
          this.checkout = checkout; this.tenantFeatures = tenantFeatures;
          // These are defaults, and model binding replaces them on a post. A GET render gets a new
          // FormToken, so a freshly loaded form always carries a token that has not been used yet.
          Tab = "grn"; FormToken = Guid.NewGuid(); ValidDays = 14; }

    public override async Task OnPageHandlerExecutionAsync(
        PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // When the feature is off, a fixed 403 page is set as the result and base is never called,
        // so the requested handler does not run.
        if (!await tenantFeatures.HasAsync(FeatureFlags.TillDocuments, context.HttpContext.RequestAborted))
        {
            context.Result = new ContentResult {
                ContentType = "text/html; charset=utf-8", StatusCode = 403,
                Content = "<!doctype html><meta charset=utf-8><body style=\"font:16px system-ui;padding:40px;text-align:center\">" +
                          "<h2>Till documents is switched off</h2>" +
                          "<p>Ask the business owner to turn on <b>Till documents (beta)</b> in Settings.</p>" +
                          "<p><a href=\"/\">Back to the till</a></p></body>" };
            return;
        }
        await base.OnPageHandlerExecutionAsync(context, next);
    }

    [BindProperty(SupportsGet = true)] public string Tab { get; set; }

    [TempData] public string? Flash { get; set; }
    [TempData] public string? Error { get; set; }
    /// <summary>
    /// This is not TempData, so it only lasts for the current render. It is set only on the path
    /// where RunAsync returns Page() instead of redirecting.
    /// </summary>
    public string? Problem { get; private set; }

    [BindProperty] public Guid FormToken { get; set; }

    [BindProperty] public Guid SupplierId { get; set; }
    [BindProperty] public string? SupplierInvoiceNo { get; set; }
    [BindProperty] public decimal PaidNow { get; set; }
    [BindProperty] public Guid ToBranchId { get; set; }
    [BindProperty] public string? Lines { get; set; }
    [BindProperty] public string? Note { get; set; }
    [BindProperty] public int ValidDays { get; set; }
    // Invoice tab: who, how, and paid-or-not.
    [BindProperty] public Guid? CustomerId { get; set; }
    [BindProperty] public PaymentMethod PayMethod { get; set; }
    [BindProperty] public PaymentMethod AdvanceMethod { get; set; }
    [BindProperty] public decimal AdvancePaid { get; set; }
    [BindProperty] public string? Reference { get; set; }
    [BindProperty] public decimal? BillPct { get; set; }

    public IReadOnlyList<SupplierRow> Suppliers { get; private set; } = [];
    public IReadOnlyList<BranchRow> Branches { get; private set; } = [];
    public IReadOnlyList<StockTransfer> Incoming { get; private set; } = [];
    public IReadOnlyList<QueuedDocument> Queue { get; private set; } = [];

    public bool IsCloud => host.IsCloud;
    static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Turns null or whitespace into an empty string and trims anything else, so "  INV-9 " becomes
    /// "INV-9".
    /// </summary>
    static string TrimOrEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s.Trim();

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    async Task LoadAsync(CancellationToken ct)
    {
        var s = await suppliers.ListAsync(null, false, 1, ct);
        Suppliers = s.Items.ToList();
        // Inactive branches and the current branch are left out, so the transfer target list never
        // offers the sending branch.
        Branches = (await branches.ListAsync(ct)).Where(b => b.IsActive && b.Id != ctx.BranchId).ToList();
        Incoming = await docs.IncomingAsync(ct);
        // On a cloud host the queue is always empty and the offline service is not asked for it.
        Queue = host.IsCloud ? Array.Empty<QueuedDocument>() : await docs.QueuedAsync(ct);
    }

    async Task<List<(Guid ProductId, decimal Qty, decimal? Cost)>> ParseAsync(CancellationToken ct)
    {
        var result = new List<(Guid, decimal, decimal?)>();
        var n = 0;
        foreach (var raw in (Lines ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            n++;
            // sku or barcode, quantity, optional cost
            var parts = raw.Split([',', ';', '\t'], StringSplitOptions.TrimEntries);
            // Quantity must parse with a '.' decimal point and be above zero. Fields past the
            // third are ignored.
            if (parts.Length < 2 || !decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                throw new AppException($"Line {n}: write it as  SKU or barcode, quantity", 400);
            decimal? cost = null;
            // A blank third field means no cost. Zero is accepted but a negative value is not.
            if (parts.Length >= 3 && parts[2].Length > 0)
            {
                if (!decimal.TryParse(parts[2], NumberStyles.Number, CultureInfo.InvariantCulture, out var c) || c < 0)
                    throw new AppException($"Line {n}: the third value must be a number.", 400);
                cost = c;
            }
            // Lookup is scoped to the current branch. A product listed twice gives two separate
            // entries, not one merged line.
            var p = await products.ByBarcodeAsync(parts[0], ctx.BranchId, ct)
                ?? throw new AppException($"Line {n}: no product with SKU or barcode '{parts[0]}'.", 400);
            result.Add((p.Id, qty, cost));
        }
        if (result.Count == 0) throw new AppException("Add at least one line.", 400);
        return result;
    }

    /// <summary>
    /// Successful work keeps its token so a resubmit is refused. Failed work releases it so the
    /// corrected form can be posted again with the same token.
    /// </summary>
    async Task<IActionResult> RunAsync(string tab, Func<Task<string>> work, CancellationToken ct)
    {
        // drop old tokens so this cannot grow for the life of the process
        foreach (var k in Used.Where(k => k.Value < DateTime.UtcNow.AddHours(-6)).ToList()) Used.TryRemove(k.Key, out _);
        // TryAdd fails when the token is already present. The work is skipped and the user is
        // redirected with a notice.
        if (!Used.TryAdd(FormToken, DateTime.UtcNow))
        {
            Flash = "That was already saved. Check the list below before doing it again.";
            return RedirectToPage(new { tab });
        }
        try
        {
            Flash = await work();
            return RedirectToPage(new { tab });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Used.TryRemove(FormToken, out _);
            // Only AppException and DomainException messages reach the user. Anything else gets a
            // generic warning that the save may have happened.
            Problem = ex is AppException or DomainException
                ? ex.Message
                : "Something went wrong and this may not have been saved. Check the lists before trying again, and tell your manager if it repeats.";
            Tab = tab;
            // A POST has not loaded the lists, so they are loaded here before Page() renders them.
            await LoadAsync(ct);
            return Page();
        }
    }

    public Task<IActionResult> OnPostGrnAsync(CancellationToken ct) => RunAsync("grn", async () =>
    {
        var lines = await ParseAsync(ct);
        // Any PaidNow amount is recorded as cash. A line without a cost is sent with 0, and prices
        // are set to update manually only.
        var no = await docs.ReceiveGoodsAsync(new(ctx.BranchId!.Value, SupplierId, null, TrimOrEmpty(SupplierInvoiceNo),
            null, Today, Note, null, null, 0, 0, PriceUpdateMode.ManualOnly, PaidNow, PaymentMethod.Cash, null,
            lines.Select(l => new GrnLineInput(l.ProductId, l.Qty, 0, l.Cost ?? 0, 0)).ToList()), ct);
        // Off the cloud, the message says the change is local until the till is online.
        return host.IsCloud
            ? $"Goods received: {no}."
            : $"Goods received: {no}. Stock is updated here now and will reach head office when you are online.";
    }, ct);

    public Task<IActionResult> OnPostTransferAsync(CancellationToken ct) => RunAsync("transfer", async () =>
    {
        var lines = await ParseAsync(ct);
        // Stock goes from the current branch to ToBranchId.
        var no = await docs.SendTransferAsync(new(null, ctx.BranchId!.Value, ToBranchId, Today, Note,
            lines.Select(l => new TransferLineInput(l.ProductId, l.Qty)).ToList()), ct);
        return $"Transfer {no} sent. The stock has left this branch.";
    }, ct);

    public Task<IActionResult> OnPostReceiveAsync(Guid transferId, Dictionary<Guid, decimal> qty,
        Dictionary<Guid, string> reason, CancellationToken ct) => RunAsync("receive", async () =>
    {
        // Only transfer line keys posted in qty become lines. A key missing from reason gets a null
        // reason.
        await docs.ReceiveTransferAsync(new(transferId, Today, Note,
            qty.Select(kv => new ReceiveLineInput(kv.Key, kv.Value, reason.GetValueOrDefault(kv.Key))).ToList()), ct);
        return "Transfer received. Stock is updated here now.";
    }, ct);

    public Task<IActionResult> OnPostQuoteAsync(CancellationToken ct) => RunAsync("quote", async () =>
    {
        var lines = await ParseAsync(ct);
        // ValidDays is clamped to 1–365 days from today, so 0 gives 1 day and 500 gives 365. The
        // default is 14.
        var id = await docs.SaveQuotationAsync(new(null, ctx.BranchId!.Value, null,
            Today.AddDays(Math.Clamp(ValidDays, 1, 365)), Note,
            lines.Select(l => new QuotationLineInput(l.ProductId, l.Qty, l.Cost, 0)).ToList()), ct);
        // The saved quotation is read back for its number and total. If it is missing, FirstAsync
        // throws and the user sees the generic message.
        var q = await db.Quotations.AsNoTracking().FirstAsync(x => x.Id == id, ct);
        return $"Quotation {q.DocumentNo} saved, total {q.GrandTotal:N2}.";
    }, ct);

    public Task<IActionResult> OnPostInvoiceAsync(CancellationToken ct) => RunAsync("invoice", async () =>
    {
        var lines = await ParseAsync(ct);
        // Only these four tender types are accepted from the posted form.
        if (PayMethod is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.BankTransfer or PaymentMethod.Credit))
            throw new AppException("Choose cash, card, bank transfer or credit.", 400);
        if (PayMethod == PaymentMethod.Credit && CustomerId is null)
            throw new AppException("A credit invoice needs a customer.", 400);
        if (AdvancePaid < 0) throw new AppException("Advance cannot be negative.", 400);
        var payments = new List<CheckoutPaymentRequest>();
        // An advance is recorded only on a credit invoice. For example, Credit with AdvancePaid 50
        // and AdvanceMethod Card adds one payment of 50. With any other tender, AdvancePaid is
        // ignored.
        if (PayMethod == PaymentMethod.Credit && AdvancePaid > 0)
            payments.Add(new(AdvanceMethod, AdvancePaid,
                string.IsNullOrWhiteSpace(Reference ?? "") ? null : TrimOrEmpty(Reference ?? "")));
        // The form token is also passed to checkout. A BillPct of zero, a negative value or no
        // value is sent as null.
        var req = new CheckoutRequest(FormToken, SaleKind.Invoice, null, OrderType.DineIn, null,
            CustomerId, null, null, null, string.IsNullOrWhiteSpace(Note ?? "") ? null : TrimOrEmpty(Note ?? ""),
            lines.Select(l => new CheckoutLineRequest(l.ProductId, l.Qty, l.Cost, 0)).ToList(), payments,
            null, null, null, BillPct is > 0 ? BillPct : null, null, null);
        var r = await checkout.CheckoutAsync(req, new(ctx.BranchId, ctx.TerminalId,
            SettleRemainderAs: PayMethod,
            RemainderReference: string.IsNullOrWhiteSpace(Reference ?? "") ? null : TrimOrEmpty(Reference ?? "")), ct);
        return $"Invoice {r.DocumentNo} created, total {r.GrandTotal:N2}.";
    }, ct);
}
