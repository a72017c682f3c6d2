/*
 * Opens, looks up and closes the shift on the current till, and turns a shift into a ShiftDto.
 * OpenAsync and CloseAsync both queue a "shift.upserted" outbox entry before SaveChangesAsync, so
 * the row and the event are saved in the same call. CloseAsync loads the shift's completed sales
 * with their payments and passes their net cash and the cash-movement effect to Shift.Close. It
 * then builds the DTO with the sales summary; GetOpenAsync and OpenAsync build it without one.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Application.Admin;

using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

public sealed class ShiftService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly IOutbox _outbox;
    private readonly TenantSettingsProvider _settings;
    private readonly PermissionService _perms;
    private readonly CashService _cash;

    public ShiftService(IAppDbContext db, ICurrentContext ctx, IClock clock, IOutbox outbox, TenantSettingsProvider settings, PermissionService perms, CashService cash)
    {
        _db = db;
        _ctx = ctx;
        _clock = clock;
        _outbox = outbox;
        _settings = settings;
        _perms = perms;
        _cash = cash;
    }

    /// <summary>
    /// Each read checks the context again and throws a 400 AppException when no till is selected.
    /// </summary>
    private Guid TerminalId => _ctx.TerminalId ?? throw new AppException("No till selected.", 400);

    public async Task<ShiftDto?> GetOpenAsync(CancellationToken ct = default)
    {
        var shift = await _db.Shifts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.TerminalId == TerminalId && x.Status == ShiftStatus.Open, ct);
        return shift is null ? null : await ToDtoAsync(shift, ct);
    }

    public async Task<ShiftDto> OpenAsync(decimal openingFloat, CancellationToken ct = default)
    {
        // Zero is allowed; only a negative float is refused.
        if (openingFloat < 0) throw new AppException("Opening float cannot be negative.", 400);
        var existing = await _db.Shifts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.TerminalId == TerminalId && x.Status == ShiftStatus.Open, ct);
        // Opening is idempotent per till: an already open shift is returned unchanged and the new
        // openingFloat is ignored.
        if (existing is not null) return await ToDtoAsync(existing, ct);

        var shift = new Shift
        {
            TenantId = _ctx.TenantId,
            BranchId = _ctx.BranchId ?? throw new AppException("No branch selected.", 400),
            TerminalId = TerminalId,
            CashierId = _ctx.UserId ?? throw new AppException("Sign in first.", 401),
            OpenedAtUtc = _clock.UtcNow,
            OpeningFloat = openingFloat,
            Status = ShiftStatus.Open
        };
        _db.Shifts.Add(shift);
        _outbox.Enqueue("shift.upserted", shift.Id, shift);
        await _db.SaveChangesAsync(ct);
        return await ToDtoAsync(shift, ct);
    }

    public async Task<ShiftDto> CloseAsync(decimal declaredCash, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.ShiftClose, ct);
        // Loaded tracked, unlike the other queries, so the changes made by Close are written by
        // SaveChangesAsync.
        var shift = await _db.Shifts.FirstOrDefaultAsync(x => x.TerminalId == TerminalId && x.Status == ShiftStatus.Open, ct)
            ?? throw new AppException("There is no open shift.", 400);

        // Only completed sales count, of both Sale and Return kinds.
        var sales = await _db.Sales.AsNoTracking().Include(s => s.Payments)
            .Where(s => s.ShiftId == shift.Id && s.Status == SaleStatus.Completed).ToListAsync(ct);
        var effect = await _cash.ShiftEffectAsync(shift.Id, ct);
        shift.Close(declaredCash, sales.Sum(s => s.NetCash), _clock.UtcNow, effect);
        _outbox.Enqueue("shift.upserted", shift.Id, shift);
        await _db.SaveChangesAsync(ct);
        // Passes the already loaded sales, so the summary comes from the same list that set the
        // expected cash.
        return await ToDtoAsync(shift, ct, revealExpected: true, sales: sales);
    }

    private async Task<ShiftDto> ToDtoAsync(Shift s, CancellationToken ct, bool revealExpected = false,
        List<Sale>? sales = null)
    {
        var blindClose = await _settings.HasAsync(FeatureFlags.BlindClose, ct);
        // Figures are revealed only when the caller asks and blind close is off, so a blind close
        // returns the declared cash but not the expected cash or variance.
        var showExpected = revealExpected && !blindClose;

        int? bills = null; decimal? gross = null, discounts = null, retAmt = null, net = null, tax = null, cashPays = null, cashSale = null;
        int? retCount = null;
        IReadOnlyList<ReceiptPaymentDto>? pays = null;
        // When either condition is false, every summary field stays null.
        if (sales is not null && showExpected)
        {
            var sl = sales.Where(x => x.Kind == SaleKind.Sale).ToList();
            var rt = sales.Where(x => x.Kind == SaleKind.Return).ToList();
            bills = sl.Count;
            gross = sl.Sum(x => x.SubTotal);
            discounts = sl.Sum(x => x.DiscountTotal);
            retCount = rt.Count;
            retAmt = rt.Sum(x => x.GrandTotal);
            // Returns are subtracted from sales, e.g. sales of 100 and 50 with one return of 20
            // give a net of 130.
            net = sl.Sum(x => x.GrandTotal) - rt.Sum(x => x.GrandTotal);
            tax = sl.Sum(x => x.TaxTotal) - rt.Sum(x => x.TaxTotal);
            // Queries the cash effect again here and reports it as the cash payments figure.
            cashPays = await _cash.ShiftEffectAsync(s.Id, ct);
            cashSale = sales.Sum(x => x.NetCash);
            // Totals each payment method as sale payments minus return payments. For cash, each
            // sale's change due is subtracted once via Distinct: a sale paid with cash 50 and cash
            // 20, with change 5, gives 65.
            pays = sales.SelectMany(x => x.Payments.Select(p => new { S = x, P = p }))
                .GroupBy(x => x.P.Method)
                .Select(g => new ReceiptPaymentDto(g.Key.ToString(),
                    g.Where(x => x.S.Kind == SaleKind.Sale).Sum(x => x.P.Amount)
                    - (g.Key == PaymentMethod.Cash
                        ? g.Where(x => x.S.Kind == SaleKind.Sale).Select(x => x.S).Distinct().Sum(x => x.ChangeDue) : 0)
                    - g.Where(x => x.S.Kind == SaleKind.Return).Sum(x => x.P.Amount)))
                .ToList();
        }

        // Read from the shift, where Close stored them.
        var expected = showExpected ? s.ExpectedCash : null;
        var variance = showExpected ? s.Variance : null;
        return new ShiftDto(s.Id, s.OpenedAtUtc, s.OpeningFloat, s.Status, expected, s.DeclaredCash, variance,
            bills, gross, discounts, retCount, retAmt, net, tax, cashPays, cashSale, pays);
    }
}
