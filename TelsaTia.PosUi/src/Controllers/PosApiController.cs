/*
 * Maps each till request under api/pos onto an application service injected into that action, and
 * returns the service's result in a successful ApiResponse envelope. Search, barcode scan,
 * customer prices and wastage read the branch from the current context. When no branch is
 * selected, they fail with an AppException at the point the branch is read. Nothing here catches
 * exceptions, so a failure in a service or an override check reaches the caller as a thrown
 * exception rather than as an error envelope.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Reports;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TelsaTia.PosUi.Controllers;

/// <summary>
/// The till's JSON API: checkout, lookups, holds, the kitchen, overrides, the cash drawer and the shift.
/// </summary>
[ApiController]
[Route("api/pos")]
[Authorize]
public sealed class PosApiController(ICurrentContext ctx) : ControllerBase
{
    /// <summary>The shop the till is working — fixed at login and carried into every call.</summary>
    private Guid BranchId => ctx.BranchId ?? throw new AppException("No branch selected.");

    /// <summary>
    /// Every action returns through Ok, so errors never travel as a failed envelope from here; they
    /// only surface as exceptions, such as the missing-branch AppException above or the 403 from a
    /// rejected override.
    /// </summary>
    private static ApiResponse<T> Wrap<T>(T data) => ApiResponse<T>.Ok(data);

    // ---- session -------------------------------------------------------------
    [HttpGet("context")]
    public async Task<ApiResponse<PosContextDto>> Context([FromServices] PosContextService svc, CancellationToken ct) =>
        Wrap(await svc.GetAsync(ct));

    // ---- catalog -------------------------------------------------------------
    [HttpGet("products")]
    public async Task<ApiResponse<ProductPageDto>> Search(string? q, ProductFilter filter, Guid? categoryId, Guid? subCategoryId, int page, int pageSize,
        [FromServices] TelsaTia.Application.Catalog.ProductLookupService svc, CancellationToken ct) =>
        Wrap(await svc.SearchAsync(new ProductSearchRequest(q, filter, categoryId, subCategoryId, page <= 0 ? 1 : page, pageSize <= 0 ? 40 : pageSize), BranchId, ct));

    /// <summary>
    /// Unlike search and scan, the category list is fetched without the till's branch.
    /// </summary>
    [HttpGet("categories")]
    public async Task<ApiResponse<IReadOnlyList<CategoryDto>>> Categories(
        [FromServices] TelsaTia.Application.Catalog.ProductLookupService svc, CancellationToken ct) =>
        Wrap(await svc.CategoriesAsync(ct));

    // ---- returns -------------------------------------------------------------
    [HttpGet("returns/{documentNo}")]
    public async Task<ApiResponse<ReturnableSaleDto>> Returnable(string documentNo,
        [FromServices] InvoiceService svc, CancellationToken ct) =>
        Wrap(await svc.GetReturnableAsync(documentNo, ct));

    // ---- accounts ------------------------------------------------------------
    /// <summary>Available credit and balance for the basket customer.</summary>
    [HttpGet("customers/{id:guid}/credit")]
    public async Task<ApiResponse<CustomerCreditDto>> CustomerCredit(Guid id,
        [FromServices] ReceivablesService svc, [FromServices] PosHostOptions host, CancellationToken ct)
    {
        // Outside the cloud host the credit figures are not known, so say so rather than report zeros as real.
        if (!host.IsCloud) return Wrap(new CustomerCreditDto(0, 0, false));

        // The two figures come from two separate service calls made one after the other, and Known
        // is true only on this cloud path.
        var available = await svc.AvailableCreditAsync(id, ct);
        var balance = await svc.BalanceAsync(id, ct);
        return Wrap(new CustomerCreditDto(available, balance, true));
    }

    /// <summary>The customer's loyalty state as the till shows it.</summary>
    [HttpGet("customers/{id:guid}/loyalty")]
    public async Task<ApiResponse<LoyaltyDto>> CustomerLoyalty(Guid id,
        [FromServices] LoyaltyService svc, CancellationToken ct) =>
        Wrap(await svc.ForTillAsync(id, ct));

    // ---- pricing -------------------------------------------------------------
    /// <summary>
    /// Customer-specific prices for the basket's products — one round trip, not one per line. At most 200
    /// product ids are considered; ids that don't parse are skipped.
    /// </summary>
    [HttpGet("customers/{id:guid}/prices")]
    public async Task<ApiResponse<Dictionary<Guid, decimal>>> CustomerPrices(Guid id, string? productIds,
        [FromServices] CustomerPricingService svc, [FromServices] TelsaTia.Application.Common.TenantSettingsProvider settings,
        CancellationToken ct)
    {
        // For "a, x, b" where a and b are valid ids, the split trims to three entries, x fails to
        // parse and is dropped, leaving [a, b]; duplicates are kept, a null productIds yields an
        // empty list, and Take counts only ids that parsed, so up to 200 valid ids remain.
        var list = (productIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).Take(200).ToList();
        // Tenant settings are loaded first and handed to the resolver together with the customer,
        // the id list and the till's branch.
        var tenant = await settings.GetAsync(ct);
        return Wrap(await svc.ResolveAsync(id, list, BranchId, tenant, ct));
    }

    // ---- quick lookups -------------------------------------------------------
    [HttpGet("products/scan/{code}")]
    public async Task<ApiResponse<ProductLookupDto>> Scan(string code,
        [FromServices] TelsaTia.Application.Catalog.ProductLookupService svc, CancellationToken ct) =>
        Wrap(await svc.ByBarcodeAsync(code, BranchId, ct));

    // ---- checkout ------------------------------------------------------------
    [HttpPost("checkout")]
    public async Task<ApiResponse<CheckoutResult>> Checkout(CheckoutRequest req,
        [FromServices] CheckoutService svc, CancellationToken ct) =>
        Wrap(await svc.CheckoutAsync(req, ct));

    // ---- discount preview ----------------------------------------------------
    /// <summary>
    /// Matrix discount for the basket as it stands, evaluated on the server.
    /// </summary>
    [HttpPost("discounts/preview")]
    public async Task<ApiResponse<IReadOnlyList<DiscountPreviewLineResult>>> DiscountPreview(
        DiscountPreviewRequest req, [FromServices] DiscountMatrixService svc, CancellationToken ct) =>
        Wrap(await svc.PreviewAsync(req, ct));

    // ---- kitchen -------------------------------------------------------------
    [HttpPost("kitchen/fire")]
    public async Task<ApiResponse<IReadOnlyList<string>>> KitchenFire(IReadOnlyList<KitchenFireRequest> req,
        [FromServices] KitchenService svc, CancellationToken ct) =>
        Wrap(await svc.FireAsync(req, ct));

    /// <summary>Active tickets for the kitchen board, optionally just one station's.</summary>
    [HttpGet("kitchen/tickets")]
    public async Task<ApiResponse<IReadOnlyList<Application.Sales.KitchenTicketDto>>> KitchenTickets(string? station,
        [FromServices] KitchenService svc, CancellationToken ct) =>
        Wrap(await svc.ActiveAsync(station, ct));

    [HttpGet("kitchen/stations")]
    public async Task<ApiResponse<IReadOnlyList<string>>> KitchenStations(
        [FromServices] KitchenService svc, CancellationToken ct) =>
        Wrap(await svc.StationsAsync(ct));

    /// <summary>
    /// The response is true once SetStatusAsync completes; a failed change surfaces as an
    /// exception, never as false.
    /// </summary>
    [HttpPost("kitchen/{id:guid}/status")]
    public async Task<ApiResponse<bool>> KitchenStatus(Guid id, KitchenStatusChange req,
        [FromServices] KitchenService svc, CancellationToken ct)
    {
        await svc.SetStatusAsync(id, req.Status, ct);
        return Wrap(true);
    }

    /// <summary>
    /// Body of the status POST, bound from JSON straight into the domain KitchenStatus enum.
    /// </summary>
    public sealed record KitchenStatusChange(TelsaTia.Domain.Sales.KitchenStatus Status);

    // ---- manager override ----------------------------------------------------
    /// <summary>
    /// Everyone who can approve an override, so the till can offer a picker. The PIN is never sent down —
    /// it is the check at the other end.
    /// </summary>
    [HttpGet("override/managers")]
    public async Task<ApiResponse<IReadOnlyList<TelsaTia.Application.Admin.ApproverDto>>> OverrideManagers(
        [FromServices] TelsaTia.Application.Admin.OverrideAuthorizationService svc, CancellationToken ct) =>
        Wrap(await svc.ApproversAsync(ct));

    /// <summary>
    /// Says whether a user/PIN pair is allowed to approve an override, and who; rejects with 403 otherwise.
    /// </summary>
    [HttpPost("override/verify")]
    public async Task<ApiResponse<TelsaTia.Application.Admin.ApproverDto>> OverrideVerify(
        OverrideCheck req, [FromServices] TelsaTia.Application.Admin.OverrideAuthorizationService svc, CancellationToken ct) =>
        Wrap(await svc.VerifyAsync(req.UserId, req.Pin, ct)
             ?? throw new AppException("Wrong PIN, or that person cannot approve overrides.", 403));

    /// <summary>
    /// Pin may be null and is passed on unchanged; a null result from VerifyAsync, for whatever
    /// reason, is what becomes the 403.
    /// </summary>
    public sealed record OverrideCheck(Guid UserId, string? Pin);

    // ---- shift ---------------------------------------------------------------
    [HttpPost("shift/open")]
    public async Task<ApiResponse<ShiftDto>> OpenShift(OpenShiftRequest req,
        [FromServices] ShiftService svc, CancellationToken ct) =>
        Wrap(await svc.OpenAsync(req.OpeningFloat, ct));

    /// <summary>
    /// Only DeclaredCash from the close request is passed to the service, just as opening passes
    /// only OpeningFloat.
    /// </summary>
    [HttpPost("shift/close")]
    public async Task<ApiResponse<ShiftDto>> CloseShift(CloseShiftRequest req,
        [FromServices] ShiftService svc, CancellationToken ct) =>
        Wrap(await svc.CloseAsync(req.DeclaredCash, ct));

    // ---- hold ----------------------------------------------------------------
    [HttpGet("held")]
    public async Task<ApiResponse<IReadOnlyList<HeldOrderDto>>> Held(
        [FromServices] HeldOrderService svc, CancellationToken ct) =>
        Wrap(await svc.ListAsync(ct));

    [HttpPost("held")]
    public async Task<ApiResponse<HeldOrderDto>> Hold(SaveHeldOrderRequest req,
        [FromServices] HeldOrderService svc, CancellationToken ct) =>
        Wrap(await svc.SaveAsync(req, ct));

    /// <summary>
    /// Like the kitchen status change, deletion answers true on completion and reports failure only
    /// by exception.
    /// </summary>
    [HttpDelete("held/{id:guid}")]
    public async Task<ApiResponse<bool>> DeleteHeld(Guid id,
        [FromServices] HeldOrderService svc, CancellationToken ct)
    {
        await svc.DeleteAsync(id, ct);
        return Wrap(true);
    }

    /// <summary>
    /// Tables are listed by the same HeldOrderService that lists, saves and deletes held orders.
    /// </summary>
    [HttpGet("tables")]
    public async Task<ApiResponse<IReadOnlyList<TableDto>>> Tables(
        [FromServices] HeldOrderService svc, CancellationToken ct) =>
        Wrap(await svc.TablesAsync(ct));

    // ---- customers -----------------------------------------------------------
    /// <summary>Bill-to search for the POS basket.</summary>
    [HttpGet("customers")]
    public async Task<ApiResponse<IReadOnlyList<CustomerDto>>> Customers(string? q,
        [FromServices] CustomerService svc, CancellationToken ct) =>
        Wrap(await svc.SearchAsync(q, ct));

    /// <summary>Add a customer from the till without losing the sale in progress.</summary>
    [HttpPost("customers")]
    public async Task<ApiResponse<CustomerDto>> AddCustomer(QuickCustomerRequest req,
        [FromServices] CustomerService svc, CancellationToken ct) =>
        Wrap(await svc.QuickAddAsync(req, ct));

    // ---- cash movements ------------------------------------------------------
    [HttpGet("cash/categories")]
    public async Task<ApiResponse<IReadOnlyList<CashCategoryDto>>> CashCategories(
        [FromServices] CashService svc, CancellationToken ct) =>
        Wrap(await svc.CategoriesAsync(ct));

    /// <summary>
    /// Record a cash movement without losing the sale in progress. It is posted straight away.
    /// </summary>
    [HttpPost("cash")]
    public async Task<ApiResponse<PosCashResultDto>> Cash(PosCashRequest req,
        [FromServices] CashService svc, CancellationToken ct)
    {
        // The till's request is copied field by field into the general CashMovementRequest, and
        // atTill: true ties it to this till and its open shift.
        var m = await svc.CreateAsync(new CashMovementRequest(req.Type, req.Amount, req.CategoryId,
            req.Reference, req.PaidTo, req.Note), atTill: true, ct);
        // Only the document number, amount, type and drawer effect go back, with Type sent as the
        // enum member's name.
        return Wrap(new PosCashResultDto(m.DocumentNo, m.Amount, m.Type.ToString(), m.DrawerEffect));
    }

    /// <summary>
    /// Script errors from the till are recorded with kind "script", a fallback message when the
    /// client sent none, and a Script/POS context carrying the page path; the string returned is
    /// whatever RecordAsync yields.
    /// </summary>
    [HttpPost("client-error")]
    public async Task<ApiResponse<string>> ClientError(PosClientErrorRequest req,
        [FromServices] TelsaTia.Application.Support.ErrorReporter reporter, CancellationToken ct) =>
        Wrap(await reporter.RecordAsync("script", req.Message ?? "Script error", req.Detail,
            new TelsaTia.Application.Support.ErrorContext(TelsaTia.Domain.Support.ErrorSource.Script, req.Path, "POS"), ct));

    // ---- wastage (till-approved) ---------------------------------------------
    /// <summary>
    /// Record wastage, damage or an expired-stock write-off at the till. The endpoint requires the cashier's
    /// <see cref="TelsaTia.Domain.Tenancy.Permission.StockWastage"/> and posts to the till's branch.
    /// </summary>
    [HttpPost("wastage")]
    public async Task<ApiResponse<string>> Wastage(TelsaTia.Contracts.StockAdjustmentRequest req,
        [FromServices] TelsaTia.Application.Inventory.StockAdjustmentService svc,
        [FromServices] TelsaTia.Application.Admin.PermissionService perms, CancellationToken ct)
    {
        // The permission check runs first, so a cashier without StockWastage is refused before the
        // reason is even looked at.
        await perms.RequireAsync(TelsaTia.Domain.Tenancy.Permission.StockWastage, ct);
        // Any other AdjustmentReason is refused, so this endpoint cannot be used for the other
        // kinds of stock adjustment.
        if (req.Reason is not (TelsaTia.Domain.Inventory.AdjustmentReason.Wastage
            or TelsaTia.Domain.Inventory.AdjustmentReason.Damage or TelsaTia.Domain.Inventory.AdjustmentReason.Expired))
            throw new AppException("The till can only record wastage, damage or expired stock.");
        // The with expression builds a copy of the request whose BranchId is replaced by the
        // till's own branch, whatever branch the client sent.
        var doc = await svc.CreateAsync(req with { BranchId = BranchId }, ct);
        return Wrap(doc.DocumentNo);
    }
}
