/*
 * Completes one checkout for a sale or a return and returns its receipt, or returns the stored
 * receipt again when the client's sale id is already saved. After the permission and shift checks
 * it builds a Sale in memory. For a return it copies lines from the original invoice. For a sale
 * it prices new lines and then checks discounts, cost and stock. Restricted-goods, excise and
 * serial rules, payments, customer credit, points and credit limits follow. Only then are the
 * document number, posting, outbox message and held-order removal done inside one transaction and
 * saved with a single SaveChangesAsync. Manager approvals go through RequireOrOverrideAsync, which
 * records the approving manager on the sale.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Support;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>The checkout transaction for sales and returns. Writes the sale, its lines and its
/// payments in one transaction, and posts it.</summary>
public sealed class CheckoutService(
    IAppDbContext db, ICurrentContext ctx, IClock clock, TenantSettingsProvider settings,
    BatchPicker batchPicker, SalePostingService posting, DocumentNumberService docs,
    IOutbox outbox, ReceiptBuilder receipts,
    ReceivablesService receivables, PosHostOptions host, Admin.PermissionService perms,
    Licensing.LicenseService license, Admin.OverrideAuthorizationService authorize, Support.AuditLogService audit,
    DiscountMatrixService matrix, LoyaltyService loyalty, CustomerPricingService pricing)
{
    /// <summary>Raises a manager-only action mid-checkout: the cashier without the permission
    /// names a manager who has it and enters their PIN — that one authorisation goes through.
    /// Without either, the action is refused.</summary>
    private async Task RequireOrOverrideAsync(Sale sale, Permission p, CheckoutRequest req, CancellationToken ct)
    {
        // When the signed-in user holds the permission, nothing is recorded on the sale; the
        // override fields are only filled when a manager's PIN was needed.
        if (await perms.HasAsync(p, ct)) return;
        // Both the PIN and the manager's user id must be sent; either one alone falls through to
        // the refusal below.
        if (req.OverridePin is not null && req.OverrideUserId is { } overrider)
        {
            // A null result means that user and PIN could not authorise this permission, so the
            // refusal below is thrown.
            var manager = await authorize.TryAuthorizeAsync(overrider, req.OverridePin, p, ct);
            if (manager is not null)
            {
                // The sale has one pair of approver fields, so a second override in the same
                // checkout (a price override, then a discount) overwrites the first; each approval
                // still gets its own audit entry.
                sale.AuthorizedByUserId = manager.Id;
                sale.AuthorizedByName = manager.FullName;
                // Falls back to the enum's own name when the permission is not in the catalogue,
                // so the audit text is never empty.
                var permName = PermissionCatalog.All.FirstOrDefault(x => x.Value == p)?.Name ?? p.ToString();
                await audit.LogAsync("Sale.Override", "Sale", sale.Id,
                    $"{manager.FullName} approved '{permName}' on sale {sale.Id} for cashier {ctx.UserName ?? "?"}.", ct);
                return;
            }
        }
        var label = PermissionCatalog.All.FirstOrDefault(x => x.Value == p)?.Name ?? p.ToString();
        // Status 403 separates a refused permission from the plain validation errors thrown
        // elsewhere.
        throw new AppException($"You do not have permission: {label}. Ask a manager to choose their name and enter their PIN (Manager override).", 403);
    }

    /// <summary>
    /// The defaults are passed by position, so reordering the CheckoutOptions parameters silently
    /// changes what this overload means.
    /// </summary>
    public Task<CheckoutResult> CheckoutAsync(CheckoutRequest req, CancellationToken ct = default)
        => CheckoutAsync(req, new CheckoutOptions(null, null, true, null, null, false, false, false), ct);

    public async Task<CheckoutResult> CheckoutAsync(CheckoutRequest req, CheckoutOptions opt, CancellationToken ct = default)
    {
        // No valid device licence, no selling.
        await license.RequireCanSellAsync(ct);
        // Tenant settings supply the feature flags and the tax basis (PricesIncludeTax) used by
        // every later step.
        var tenant = await settings.GetAsync(ct);

        // An explicit option wins over the signed-in context, which lets non-till callers ring a
        // sale for another till or branch.
        var terminalId = opt.TerminalId ?? ctx.TerminalId ?? throw new AppException("No till selected. Start the POS from a branch.");
        var branchId = opt.BranchId ?? ctx.BranchId ?? throw new AppException("No branch selected.");
        // Status 401 asks the client to sign in again rather than showing a plain error.
        if (ctx.UserId is not { } cashier) throw new AppException("Sign in first.", 401);

        // Offline sales can arrive twice (a retry) — same ClientSaleId wins once, return the original.
        if (req.ClientSaleId != Guid.Empty)
        {
            // The sale id is the client's ClientSaleId (see the Sale built below), so this lookup
            // by id finds an earlier upload of the same offline sale.
            var dup = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
                                .FirstOrDefaultAsync(s => s.Id == req.ClientSaleId, ct);
            // A replay is answered from the stored sale without checking, numbering or posting
            // again, so it keeps its first document number and totals.
            if (dup is not null) return await ResultAsync(dup, tenant, ct);
        }

        if (req.Lines.Count == 0) throw new AppException("The cart is empty.");

        // Who may sell, refund and sell on credit at the till.
        var atTill = opt.RequireShift;
        // atTill is just RequireShift: callers that need no shift skip these three permission
        // checks, and later the age confirmation and the required serial number relax as well.
        if (atTill) await perms.RequireAsync(Permission.Sell, ct);
        if (atTill && req.Kind == SaleKind.Return) await perms.RequireAsync(Permission.Return, ct);
        // Only sales paid partly by the Credit method need SellOnCredit; returns are not gated by
        // it here.
        if (atTill && req.Kind == SaleKind.Sale && req.Payments.Any(p => p.Method == PaymentMethod.Credit))
            await perms.RequireAsync(Permission.SellOnCredit, ct);

        // A sale must be rung in a shift on this till.
        Shift? shift = null;
        if (opt.RequireShift)
        {
            // The first open shift on this terminal is used; the sale records only its id.
            shift = await db.Shifts.AsNoTracking().FirstOrDefaultAsync(s => s.TerminalId == terminalId && s.Status == ShiftStatus.Open, ct)
                    ?? throw new AppException("Open a shift before selling.");
        }

        // Distinct ids keep the product and branch-price queries to one row set per product even
        // when a product appears on several lines.
        var ids = req.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Global query filters are switched off, so the tenant condition is written out here;
        // products flagged IsDeleted can therefore load, which AddSaleLinesAsync refuses for sales
        // but not for other kinds.
        var products = await db.Products.AsNoTracking().IgnoreQueryFilters().Where(p => p.TenantId == ctx.TenantId && ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // The cashier's branch may charge differently. Prices the system did not lay out (typed
        // in, or read off a label) are checked against the branch price too — that is the point.
        var branchPrices = (await db.BranchPrices.AsNoTracking()
                .Where(bp => bp.BranchId == branchId && ids.Contains(bp.ProductId))
                .ToListAsync(ct))
            .GroupBy(bp => bp.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Price);

        // Reusing ClientSaleId as the primary key is what makes the duplicate lookup above find a
        // retried upload.
        var sale = new Sale
        {
            Id = req.ClientSaleId == Guid.Empty ? Guid.CreateVersion7() : req.ClientSaleId,
            TenantId = ctx.TenantId,
            BranchId = branchId,
            TerminalId = terminalId,
            ShiftId = shift?.Id,
            Kind = req.Kind,
            ReturnOfSaleId = req.ReturnOfSaleId,
            OrderType = req.OrderType,
            TableId = req.TableId,
            CashierId = cashier,
            CustomerId = req.CustomerId,
            PrescriptionNo = req.PrescriptionNo?.Trim(),
            PrescriberName = req.PrescriberName?.Trim(),
            PatientName = req.PatientName?.Trim(),
            Note = req.Note,
            ReturnReason = req.ReturnReason?.Trim(),
            QuotationId = req.QuotationId,
            OccurredAtUtc = clock.UtcNow,
        };

        // A return with no original invoice id takes the sale branch; there, the checks keyed on
        // SaleKind.Sale (deleted products, prescriptions, automatic discounts, batch picking) do
        // not apply.
        if (req.Kind == SaleKind.Return && req.ReturnOfSaleId is { } origId)
            await AddReturnLinesAsync(sale, origId, req.Lines, products, ct);
        else
        {
            // PricingAuthorised lets a caller skip the price-override and rename approvals; line
            // discounts still need approval.
            await AddSaleLinesAsync(sale, req, tenant, products, branchPrices, branchId, opt.PricingAuthorised, ct);

            // Discount rules apply to sales, not returns. An automatic promotion first,
            // then anything the cashier types at the bill.
            if (req.Kind == SaleKind.Sale && !opt.SkipAutoDiscounts)
                await matrix.ApplyAsync(sale, tenant, ct);
            // The `is > 0` pattern fails for null, so an absent or zero discount asks for no
            // approval.
            if (req.BillDiscountPercent is > 0 || req.BillDiscountAmount is > 0)
            {
                await RequireOrOverrideAsync(sale, Permission.ApplyBillDiscount, req, ct);
                // The percentage wins when both are sent: 10 % and 5.00 gives percent 10 and
                // amount null; percent 0 with 5.00 gives the amount alone.
                sale.ApplyBillDiscount(req.BillDiscountPercent > 0 ? req.BillDiscountPercent : null,
                                       req.BillDiscountPercent > 0 ? null : req.BillDiscountAmount);
            }
            // Runs after promotions and the bill discount, so those are already on the lines it
            // inspects.
            await CheckBelowCostAsync(sale, tenant, ct);
            // Runs after the lines are laid out, so lines split across batches are counted per
            // batch.
            if (req.Kind != SaleKind.Return) await CheckStockAsync(sale, tenant, products, branchId, ct);
        }
        // Also runs for returns, where only the excise loop acts, and that loop skips lines copied
        // from an invoice.
        ApplyLiquorRules(sale, req, tenant, products, atTill);
        // Returns straight away for anything but a sale.
        await ApplySerialsAndWarrantyAsync(sale, req, tenant, products, atTill, ct);

        foreach (var pay in req.Payments)
            sale.AddPayment(pay.Method, pay.Amount, pay.Reference);

        // Charging to the customer's credit is cloud-only: two tills must not both be
        // able to spend the same credit note.
        if (opt.ApplyCustomerCredit && sale.CustomerId is { } creditCustomer
            && host.IsCloud && sale.Kind == SaleKind.Sale)
        {
            // Recalculate first, so GrandTotal includes every line and discount: total 120, paid
            // 50 and credit 100 available uses 70.
            sale.Recalculate(tenant.PricesIncludeTax);
            var avail = await receivables.AvailableCreditAsync(creditCustomer, ct);
            var toUse = Math.Min(avail, sale.GrandTotal - sale.PaidTotal);
            if (toUse > 0) sale.AddPayment(PaymentMethod.CustomerCredit, toUse, null);
        }
        // Runs after customer credit, so it covers only what the request's payments and credit
        // left: total 120, paid 90 adds 30 in the settle method.
        if (opt.SettleRemainderAs is { } settle)
        {
            sale.Recalculate(tenant.PricesIncludeTax);
            decimal rest = sale.GrandTotal - sale.PaidTotal;
            if (rest > 0) sale.AddPayment(settle, rest, opt.RemainderReference);
        }

        Customer? customer = null;
        if (sale.CustomerId is { } customerId)
        {
            // The customer is needed for the name on the receipt, payment terms and credit limit;
            // an unknown id stops the checkout.
            customer = await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, ct)
                     ?? throw new NotFoundException("Customer");
            sale.CustomerName = customer.Name;
        }
        // Checked after every payment, including the remainder, has been added.
        if (sale.OnAccountAmount > 0 && sale.Kind == SaleKind.Sale && !tenant.Has(FeatureFlags.AccountsReceivable))
            throw new AppException("Credit sales are not enabled.");
        // Off the store headquarters the credit ledger is invisible — a credit balance paid
        // from it could be spent twice. Local tills take only cash, cards and vouchers.
        if (sale.CustomerCreditUsed > 0 && !host.IsCloud)
            throw new AppException("Paying from customer credit needs head office; use the web POS or back office.");

        // Points redeemed as payment: validated against the customer's balance and the
        // configured rates.
        decimal pointsUsed = sale.Payments.Where(p => p.Method == PaymentMethod.RedeemPoints).Sum(p => p.Amount);
        // pointsUsed is the sum of the RedeemPoints payment amounts, passed with the grand total
        // to the loyalty check.
        if (pointsUsed > 0)
        {
            if (sale.Kind != SaleKind.Sale)
                throw new AppException("Points can only pay for a sale, not a refund.");
            if (customer is null)
                throw new AppException("Pick the customer before paying with points.");
            sale.Recalculate(tenant.PricesIncludeTax);
            await loyalty.ValidateRedeemAsync(customer.Id, pointsUsed, sale.GrandTotal, tenant, ct);
        }

        // Completes the sale after every payment is on it; numbering and posting happen only
        // inside the transaction below.
        sale.Complete(tenant.PricesIncludeTax);

        // On-account credit with terms: due date from the customer's payment terms
        // (0 = due on issue, same day; 30 = monthly invoice), and — at head office,
        // where the ledger is — the customer's limit, checked against what is still
        // unpaid on their invoices.
        if (customer is not null && sale.Kind == SaleKind.Sale && sale.OnAccountAmount > 0)
        {
            // Due date is today plus the terms: 0 days gives today, 30 gives thirty days on.
            sale.DueDate = clock.Today.AddDays(customer.PaymentTermsDays);
            // A limit of zero or less means no limit is checked. Limit 1000, balance 800: an
            // invoice of 250 (1050) is refused, one of 200 (exactly 1000) passes.
            if (host.IsCloud && customer.CreditLimit > 0)
            {
                var outstanding = await receivables.BalanceAsync(customer.Id, ct);
                if (outstanding + sale.OnAccountAmount > customer.CreditLimit)
                    throw new AppException($"Credit limit {customer.CreditLimit:N2} exceeded: balance {outstanding:N2} + this invoice {sale.OnAccountAmount:N2}.");
            }
        }

        // Terminal and branch are read for their codes before the transaction opens.
        var terminal = await db.Terminals.AsNoTracking().FirstOrDefaultAsync(t => t.Id == terminalId, ct)
                       ?? throw new NotFoundException("Terminal");
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == branchId, ct)
                     ?? throw new NotFoundException("Branch");
        // Everything up to CommitAsync shares this transaction; disposing it uncommitted after an
        // exception rolls back the number, posting, outbox message and held-order removal
        // together.
        await using var transaction = await db.BeginTransactionAsync(ct);
        // Branch code B1 and terminal code T2 give "B1-T2" for a sale, "RB1-T2" for a return,
        // "INV-B1-T2" for an invoice and "CN-B1-T2" for a credit note.
        var prefix = (sale.Kind switch { SaleKind.Return => "R", SaleKind.Invoice => "INV-", SaleKind.CreditNote => "CN-", _ => "" })
            + branch.Code + "-" + terminal.Code;
        // The series key is the terminal id (32 hex digits, no hyphens) plus the kind, so each
        // till numbers each kind separately.
        sale.DocumentNo = await docs.NextAsync($"{terminalId:N}:{sale.Kind}", prefix, ct);
        await posting.PostAsync(sale, products, ct);
        outbox.Enqueue("sale.completed", sale.Id, sale);

        // A held order is removed only when it still exists; an unknown id is ignored.
        if (req.HeldOrderId is { } heldId && await db.HeldOrders.FirstOrDefaultAsync(h => h.Id == heldId, ct) is { } held)
            db.HeldOrders.Remove(held);

        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        // The receipt is built after the commit, from the sale as saved.
        return await ResultAsync(sale, tenant, ct);
    }

    private void ApplyLiquorRules(Sale sale, CheckoutRequest req, Tenant tenant, Dictionary<Guid, Product> products, bool atTill)
    {
        // Age- or dry-day-restricted stock, and excise. A refund pays back what was taken.
        if (sale.Kind == SaleKind.Sale)
        {
            // Products missing from the dictionary are skipped.
            var sold = sale.Lines.Select(l => products.GetValueOrDefault(l.ProductId)).Where(p => p is not null).ToList();
            // "Today" is the local date, from UTC plus ReportService.LocalOffset, so the dry-day
            // test follows the store's calendar day.
            var today = DateOnly.FromDateTime(clock.UtcNow + ReportService.LocalOffset);
            // Dry days block both age-restricted and alcoholic products, and only under
            // LiquorControl; the message names the first such product.
            if (tenant.Has(FeatureFlags.LiquorControl) && tenant.IsDryDay(today) && sold.Any(p => p!.AgeRestricted || p.AlcoholPercent > 0))
                throw new AppException($"{sold.First(p => p!.AgeRestricted || p.AlcoholPercent > 0)!.Name} cannot be sold today ({today:yyyy-MM-dd} is a dry day).");
            // AgeVerified is only stored when an age-restricted item is present and the flag is
            // on; off the till an unconfirmed age passes and false is stored.
            if (sold.Any(p => p!.AgeRestricted) && tenant.Has(FeatureFlags.AgeVerification))
            {
                if (atTill && !req.AgeVerified)
                    throw new AppException("Confirm the customer's age before selling age-restricted items.");
                sale.AgeVerified = req.AgeVerified;
            }
        }
        // Lines copied from an invoice already carry excise prorated by AddReturnLinesAsync, so
        // they are skipped here.
        foreach (var line in sale.Lines.Where(x => x.ReturnOfLineId is null))
        {
            if (!products.TryGetValue(line.ProductId, out var p)) continue;
            if (p.AlcoholPercent > 0 || p.ExcisePerUnit() > 0)
            {
                // Excise 2.50 per unit on 3 units gives 7.50; pure-alcohol litres keep four
                // decimals.
                line.ExciseDuty = Money.Round(p.ExcisePerUnit() * line.Quantity);
                line.AlcoholLitres = Money.Round(p.PureAlcoholLitres() * line.Quantity, 4);
            }
        }
    }

    private async Task ApplySerialsAndWarrantyAsync(Sale sale, CheckoutRequest req, Tenant tenant, Dictionary<Guid, Product> products, bool atTill, CancellationToken ct)
    {
        if (sale.Kind != SaleKind.Sale) return;
        // Warranty dates for serial-tracked goods.
        if (tenant.Has(FeatureFlags.Warranty))
        {
            var today = DateOnly.FromDateTime(clock.UtcNow + ReportService.LocalOffset);
            // Every line of a warranted product gets the date, including each part of a batch
            // split.
            foreach (var line in sale.Lines)
                if (products.TryGetValue(line.ProductId, out var p) && p.WarrantyMonths > 0)
                    line.WarrantyUntil = Serials.WarrantyEnd(today, p.WarrantyMonths);
        }
        // One machine, one line, one IMEI — the unit that walks into a return is the unit that left.
        if (tenant.Has(FeatureFlags.SerialNumbers))
        {
            // Duplicate serials are caught only within this request; earlier sales are checked by
            // the query below.
            var taken = new HashSet<string>();
            foreach (var rl in req.Lines)
            {
                if (!products.TryGetValue(rl.ProductId, out var p) || !p.TracksSerial) continue;
                var serial = Serials.Normalise(rl.SerialNo);
                if (serial.Length == 0 && !atTill) continue; // imports and migrations carry their own history
                // Problem returns a message for a malformed serial, or null when it is acceptable.
                if (Serials.Problem(serial) is { } problem)
                    throw new AppException($"{p.Name}: {problem}.");
                // The request line must be a single unit, since one serial names one unit.
                if (rl.Quantity != 1)
                    throw new AppException($"{p.Name}: sell one unit per line, each with its own IMEI / serial number.");
                if (!taken.Add(serial))
                    throw new AppException($"{p.Name}: IMEI / serial {serial} is on this bill twice.");

                // Counts completed sales and returns that carried this serial, one query per
                // serially tracked request line.
                var kinds = await db.SaleLines.AsNoTracking()
                    .Join(db.Sales.AsNoTracking(), l => l.SaleId, s => s.Id, (l, s) => new { l, s })
                    .Where(x => x.l.SerialNo == serial && x.s.Status == SaleStatus.Completed)
                    .Select(x => x.s.Kind)
                    .ToListAsync(ct);
                // Sold twice and returned once (2 > 1) refuses; sold once and returned once (1 =
                // 1) lets the unit be sold again.
                if (kinds.Count(k => k == SaleKind.Sale) > kinds.Count(k => k == SaleKind.Return))
                    throw new AppException($"{p.Name}: IMEI / serial {serial} was already sold and has not been returned.");

                // The serial goes on the first line of this product still without one, so several
                // lines of one product receive their serials in request order.
                var line = sale.Lines.FirstOrDefault(l => l.ProductId == rl.ProductId && l.SerialNo is null && l.ReturnOfLineId is null)
                    ?? throw new AppException($"{p.Name}: could not attach the serial number.");
                // Checked again on the sale line because batch picking can split a request line
                // into lines of other quantities.
                if (line.Quantity != 1) throw new AppException($"{p.Name}: sell one unit per line, each with its own IMEI / serial number.");
                line.SerialNo = serial;
            }
        }
    }

    private static void CheckQuantity(Product p, decimal qty)
    {
        // Zero or negative quantities are refused here; returns are signed by Kind, not by
        // quantity.
        if (qty <= 0) throw new AppException($"Quantity for {p.Name} must be greater than zero.");
        // For a whole-unit product 2.0 passes and 1.5 is refused, since Truncate(1.5) is 1.
        if (!p.AllowDecimalQty && qty != decimal.Truncate(qty))
            throw new AppException($"{p.Name} is sold in whole {p.Unit}; {qty} is not allowed.");
    }

    private async Task AddSaleLinesAsync(Sale sale, CheckoutRequest req, Tenant tenant,
        Dictionary<Guid, Product> products, Dictionary<Guid, decimal> branchPrices, Guid branchId,
        bool pricingAuthorised, CancellationToken ct)
    {
        var needsBatch = tenant.Has(FeatureFlags.Batches);
        var needsExpiryBlock = tenant.Has(FeatureFlags.ExpiryAlerts);

        var productIds = products.Keys.ToList();
        // Every active price tier for these products, company-wide or for this branch.
        var tiers = await db.ProductPrices.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId) && x.IsActive && (x.BranchId == null || x.BranchId == branchId))
            .ToListAsync(ct);
        // Prices are rounded so they compare with the rounded typed price; a lookup gives an empty
        // sequence for a missing product, so the unions below need no guard.
        var tierMap = tiers.ToLookup(x => x.ProductId, x => Money.Round(x.Price));
        // Every batch with a selling price counts, whatever its branch or expiry.
        var pricedBatches = await db.Batches.AsNoTracking().Where(b => productIds.Contains(b.ProductId) && b.SellingPrice != null)
            .ToListAsync(ct);
        var batchMap = pricedBatches.ToLookup(b => b.ProductId, b => Money.Round(b.SellingPrice!.Value));
        var custPrices = await pricing.ResolveAsync(sale.CustomerId, productIds, branchId, tenant, ct);
        var anyOverride = false; bool anyDiscount = false; bool anyRenamed = false;
        foreach (var rl in req.Lines)
        {
            // Deleted products are refused only on a sale.
            if (!products.TryGetValue(rl.ProductId, out var p) || (p.IsDeleted && req.Kind == SaleKind.Sale))
                throw new AppException("A product in the cart no longer exists. Refresh and try again.");
            CheckQuantity(p, rl.Quantity);

            // Branch price first (the cashier's store), then the product's own price.
            decimal list = branchPrices.TryGetValue(p.Id, out var bp) ? bp : p.SellingPrice;
            var valid = new HashSet<decimal> { Money.Round(list) };
            valid.UnionWith(tierMap[p.Id]);
            valid.UnionWith(batchMap[p.Id]);
            if (custPrices.TryGetValue(p.Id, out var custPrice)) valid.Add(custPrice);
            // The price this line will actually carry: the customer's own price when the cart
            // brings none or only the list price, else what the cart brings, else the list.
            var unitPrice = custPrices.TryGetValue(p.Id, out var cand)
                            && (rl.UnitPrice is not { } typed || Money.Round(typed) == Money.Round(list))
                ? cand
                : rl.UnitPrice ?? list;
            // A typed price that matches any legitimate price (rounded) is not an override.
            // A deliberately different typed price still is one, and is flagged for management.
            var overridden = rl.UnitPrice is { } rawPrice && !valid.Contains(Money.Round(rawPrice));
            if (overridden) anyOverride = true;
            if (rl.Discount > 0) anyDiscount = true;
            // A line renamed or described on the spot, so the cashier need not invent a
            // product card (and SKU) for a one-off.  Flagged like an override so management
            // can see who edited what.
            var lineName = p.Name;
            // A description equal to the product name after trimming is not an edit.
            var edited = !string.IsNullOrWhiteSpace(rl.Description) && rl.Description!.Trim() != p.Name;
            if (edited)
            {
                anyRenamed = true;
                lineName = rl.Description!.Trim();
                // Cut to 200 characters.
                if (lineName.Length > 200) lineName = lineName[..200];
            }
            // Marks where this request line's sale lines begin, since batch picking can add
            // several.
            var firstNew = sale.Lines.Count;

            // The MRP printed on the pack is a legal ceiling.
            if (tenant.Has(FeatureFlags.MrpControl)
                && p.Mrp is > 0 && unitPrice > p.Mrp!.Value)
                throw new AppException($"{p.Name}: {unitPrice:0.00} is above the MRP of {p.Mrp:0.00}.");
            if (req.Kind == SaleKind.Sale && p.RequiresPrescription && tenant.Has(FeatureFlags.Prescriptions)
                && string.IsNullOrWhiteSpace(req.PrescriptionNo))
                throw new AppException($"{p.Name} needs a prescription number.");

            // The batch must belong to this product; an id from another product is not found.
            if (needsBatch && p.TrackBatches && rl.BatchId is { } batchId)
            {
                var b = await db.Batches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == batchId && x.ProductId == p.Id, ct)
                        ?? throw new NotFoundException("Batch");
                if (req.Kind == SaleKind.Sale && needsExpiryBlock && b.IsExpired(clock.Today))
                    throw new AppException($"Batch {b.BatchNo} of {p.Name} has expired.");
                // The typed price first, then the batch's own selling price, then the list.
                var batchPrice = rl.UnitPrice ?? b.SellingPrice ?? list;
                if (tenant.Has(FeatureFlags.MrpControl) && b.Mrp is > 0 && batchPrice > b.Mrp!.Value)
                    throw new AppException($"{p.Name}: price is above batch MRP {b.Mrp:0.00}.");
                // A batch cost of zero or less falls back to the product's cost.
                sale.AddLine(p.Id, b.Id, lineName, rl.Quantity, batchPrice, rl.Discount, p.TaxRate, b.CostPrice > 0 ? b.CostPrice : p.CostPrice);
            }
            else if (needsBatch && p.TrackBatches && req.Kind == SaleKind.Sale)
            {
                // The picker splits the quantity across batches, each becoming its own line.
                var picks = await batchPicker.PickAsync(p.Id, branchId, rl.Quantity, needsExpiryBlock, ct);
                var disc = rl.Discount;
                for (int i = 0; i < picks.Count; i++)
                {
                    var pk = picks[i];
                    // Each batch part gets its share of the discount and the last part gets what
                    // remains, so the parts sum exactly: 10.00 over 3 units split 1 and 2 gives
                    // 3.33 and 6.67.
                    var d = i == picks.Count - 1 ? disc : Money.Round(rl.Discount * pk.Quantity / rl.Quantity);
                    disc -= d;
                    sale.AddLine(p.Id, pk.Batch.Id, lineName, pk.Quantity, rl.UnitPrice ?? pk.Batch.SellingPrice ?? list, d, p.TaxRate, pk.Batch.CostPrice > 0 ? pk.Batch.CostPrice : p.CostPrice);
                }
            }
            else
            {
                sale.AddLine(p.Id, null, lineName, rl.Quantity, unitPrice, rl.Discount, p.TaxRate, p.CostPrice);
            }
            // What the system would have charged, and whether that was overridden —
            // management needs both to audit the till.
            foreach (var batchLine in sale.Lines.Skip(firstNew))
            {
                // Every line made from this request line records the same list price and flags,
                // including each batch part.
                batchLine.ListPrice = list;
                batchLine.PriceOverridden = overridden;
                batchLine.NameEdited = edited;
            }
        }
        // Management decisions are asked for once, after all lines are laid out.
        if (anyOverride && !pricingAuthorised) await RequireOrOverrideAsync(sale, Permission.OverridePrice, req, ct);
        // Line discounts need approval even when pricing is pre-authorised.
        if (anyDiscount) await RequireOrOverrideAsync(sale, Permission.ApplyDiscount, req, ct);
        // Renaming has no manager-PIN path; the signed-in user needs EditProduct.
        if (anyRenamed && !pricingAuthorised) await perms.RequireAsync(Permission.EditProduct, ct);
    }

    /// <summary>Where the tenant blocks sales without stock, what each product (and batch) on the
    /// bill asks for must be on hand at this branch.</summary>
    private async Task CheckStockAsync(Sale sale, Tenant tenant, Dictionary<Guid, Product> products, Guid branchId, CancellationToken ct)
    {
        // Balances are summed per product and batch at this branch.
        if (!tenant.Has(FeatureFlags.BlockSalesWithoutStock)) return;
        var ids = sale.Lines.Select(l => l.ProductId).Distinct().ToList();
        var onHand = (await db.StockBalances.AsNoTracking()
                .Where(b => b.BranchId == branchId && ids.Contains(b.ProductId))
                .ToListAsync(ct))
            .GroupBy(b => (b.ProductId, b.BatchId))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.OnHand));
        // Lines without a batch are grouped under Guid.Empty.
        foreach (var group in sale.Lines.GroupBy(l => (l.ProductId, l.BatchId ?? Guid.Empty)))
        {
            // Only standard, stock-tracked products are checked; services, kits and container
            // deposits pass.
            if (!products.TryGetValue(group.Key.Item1, out var p) || !p.TrackStock
                || p.Kind != ProductKind.Standard || p.IsContainerDeposit) continue;
            var asked = group.Sum(l => l.Quantity);
            // A missing balance counts as zero: asking 5 with 3 on hand, or with no row, is
            // refused.
            var have = onHand.GetValueOrDefault(group.Key);
            if (asked > have)
                throw new AppException($"{group.First().Description}: only {have:0.###} {p.Unit} in stock at this branch (asked for {asked:0.###}). "
                    + "Receive stock first, or switch off 'Block sales without stock' in Settings.");
        }
    }

    /// <summary>Knowingly selling below the cost of one's own goods is a loss the cashier may not
    /// book alone. The check uses what the line actually charges — list price less the cashier's
    /// discount, or the exact price typed in — against each line's unit cost. A line that sells
    /// at or above cost passes.</summary>
    private async Task CheckBelowCostAsync(Sale sale, Tenant tenant, CancellationToken ct)
    {
        foreach (var l in sale.Lines)
        {
            if (l.UnitCost <= 0 || l.Quantity <= 0) continue;                        // refund, or no cost on file — nothing to know
            if (!l.PriceOverridden && l.DiscountAmount == 0 && l.BillDiscount == 0) continue;   // the price as laid out
            if (!l.PriceOverridden && l.DiscountRuleId is not null
                && l.BillDiscount == 0) continue;                                    // an automatic promotion is policy, not loss-making
            var net = l.NetAmount;
            // Tax is taken out of tax-inclusive prices: net 118 at 18 % gives 100; over 2 units
            // that is 50 a unit, below a cost of 55, so it is blocked.
            var netExTax = tenant.PricesIncludeTax ? net * 100m / (100m + l.TaxRate) : net;
            // Unlike RequireOrOverrideAsync, there is no manager-PIN path here; the signed-in user
            // must hold SellBelowCost.
            if (netExTax / l.Quantity < l.UnitCost
                && !await perms.HasAsync(Permission.SellBelowCost, ct))
                throw new AppException($"{l.Description} would sell below cost. A manager with 'Sell below cost' must approve.", 403);
        }
    }

    private async Task AddReturnLinesAsync(Sale sale, Guid originalId, IReadOnlyList<CheckoutLineRequest> lines,
        Dictionary<Guid, Product> products, CancellationToken ct)
    {
        // The original must be a sale found in this database; a return of a return is not
        // accepted.
        var original = await db.Sales.AsNoTracking().Include(s => s.Lines).FirstOrDefaultAsync(s => s.Id == originalId && s.Kind == SaleKind.Sale, ct)
                       ?? throw new AppException("The original invoice is not on this till. Return it at head office or the till that sold it.");
        if (original.Status != SaleStatus.Completed) throw new AppException("The original invoice was voided.");

        // Quantities from earlier completed returns, used to stop returning more than was sold.
        var returned = await ReturnedQuantitiesAsync(originalId, ct);
        // An unset customer is taken from the original; a different customer, or one named on a
        // return of an anonymous invoice, is refused.
        sale.CustomerId ??= original.CustomerId;
        if (sale.CustomerId != original.CustomerId)
            throw new AppException("A return must be for the same customer as the original invoice.");

        foreach (var rl in lines)
        {
            // A line without a matching ReturnOfLineId is refused, even if its product was on the
            // invoice.
            var orig = original.Lines.FirstOrDefault(x => x.Id == rl.ReturnOfLineId)
                       ?? throw new AppException("Each returned item must come from the original invoice.");
            // The product is looked up by the invoice line's product, within the products loaded
            // from the request's product ids.
            var p = products.TryGetValue(orig.ProductId, out var found) ? found : throw new NotFoundException("Product");
            CheckQuantity(p, rl.Quantity);

            // Sold 5 and returned 2 leaves 3; asking for 4 is refused.
            var left = orig.Quantity - returned.GetValueOrDefault(orig.Id);
            if (rl.Quantity > left)
                throw new AppException($"{orig.Description}: only {left:0.###} left to return (sold {orig.Quantity:0.###}).");
            returned[orig.Id] = returned.GetValueOrDefault(orig.Id) + rl.Quantity;

            // Same unit terms and same basis as the original line, so the net refunded is exact.
            var discount = Money.Round(orig.DiscountAmount * rl.Quantity / orig.Quantity);
            // The invoice line's own description, price, tax rate and cost are copied, not today's
            // product data.
            var added = sale.AddLine(orig.ProductId, orig.BatchId, orig.Description, rl.Quantity, orig.UnitPrice, discount, orig.TaxRate, orig.UnitCost);
            added.ReturnOfLineId = orig.Id;
            added.BillDiscount = Money.Round(orig.BillDiscount * rl.Quantity / orig.Quantity);
            added.ListPrice = orig.ListPrice;
            added.ExciseDuty = Money.Round(orig.ExciseDuty * rl.Quantity / orig.Quantity);
            added.AlcoholLitres = Money.Round(orig.AlcoholLitres * rl.Quantity / orig.Quantity, 4);
            added.SerialNo = orig.SerialNo;                     // the machine goes back on the books the same way it came off
            added.WarrantyUntil = orig.WarrantyUntil;
        }
    }

    /// <summary>Quantity already returned, per original invoice line — to stop over-returning.</summary>
    public async Task<Dictionary<Guid, decimal>> ReturnedQuantitiesAsync(Guid originalSaleId, CancellationToken ct = default)
    {
        // Only completed returns count, so a voided return frees its quantity again.
        var refunds = await db.Sales.AsNoTracking().Include(s => s.Lines)
            .Where(s => s.ReturnOfSaleId == originalSaleId && s.Kind == SaleKind.Return && s.Status == SaleStatus.Completed)
            .ToListAsync(ct);
        // Lines without ReturnOfLineId are ignored, and several returns of one line add up.
        return refunds.SelectMany(s => s.Lines).Where(l => l.ReturnOfLineId is not null)
            .GroupBy(l => l.ReturnOfLineId!.Value).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
    }

    private async Task<CheckoutResult> ResultAsync(Sale sale, Tenant tenant, CancellationToken ct)
    {
        // Used both for a new sale and for a replayed one, so both answers look the same to the
        // client.
        var receipt = await receipts.BuildAsync(sale, tenant, ct);
        return new CheckoutResult(sale.Id, sale.DocumentNo, sale.GrandTotal, sale.ChangeDue, receipt);
    }
}
