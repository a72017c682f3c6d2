/*
 * Keeps each customer's loyalty points as a ledger of signed entries, and works out the balance
 * and tier by summing that ledger whenever they are needed, since no running total is stored. Till
 * paths check that the host is Cloud and the plan includes the feature, and staff paths check a
 * permission. At the till, ValidateRedeemAsync checks a points payment before the sale.
 * OnSalePostedAsync later adds the Redeem, Earn or Return entries to the context, and the caller
 * saves them. AdjustAsync and SaveRulesAsync save their own change and then write an audit line,
 * while StatementAsync and TopAsync only read.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Support;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Loyalty for head office deployments (Cloud mode): points from paying sales,
/// payment tiers, spending points at the till and the customer's points statement.
/// The rules (points per spend, point value, minimum / maximum, tiers by lifetime
/// spend and multipliers) are the tenant's Loyalty* settings.
/// A customer's balance is the sum of their ledger entries.
/// </summary>
public sealed class LoyaltyService
{
    private readonly IAppDbContext db;
    private readonly ICurrentContext ctx;
    private readonly IClock clock;
    /// <summary>
    /// host.IsCloud is what limits earning, spending and adjusting to head office; tills hosted
    /// elsewhere see the programme as off.
    /// </summary>
    private readonly PosHostOptions host;
    private readonly TenantSettingsProvider settings;
    private readonly PermissionService perms;
    private readonly AuditLogService audit;

    public LoyaltyService(IAppDbContext db, ICurrentContext ctx, IClock clock, PosHostOptions host,
        TenantSettingsProvider settings, PermissionService perms, AuditLogService audit)
    {
        this.db = db; this.ctx = ctx; this.clock = clock; this.host = host;
        this.settings = settings; this.perms = perms; this.audit = audit;
    }

    /// <summary>May the programme run at all? The plan must include the loyalty feature.</summary>
    public async Task<bool> IsOnAsync(CancellationToken ct = default)
        => (await settings.FeaturesAsync(ct) & FeatureFlags.Loyalty) == FeatureFlags.Loyalty;

    /// <summary>
    /// Rules are rebuilt from the tenant's stored Loyalty* settings on each call, so a saved rule
    /// change takes effect on the next read.
    /// </summary>
    public async Task<LoyaltyRules> RulesAsync(CancellationToken ct = default)
        => LoyaltyRules.From(await settings.GetAsync(ct));

    /// <summary>
    /// Sums are grouped by kind in the database, so one round trip gives both figures. Balance adds
    /// every kind, including negative Redeem entries and Adjust. Earned adds only Earn and the
    /// negative Return entries, so manual adjustments never move a tier. For example, Earn 30 and
    /// Return −10 give earned 20. Earned is clamped at zero so returns cannot push it negative.
    /// </summary>
    private async Task<(int Balance, int Earned)> TotalsAsync(Guid customerId, CancellationToken ct)
    {
        var rows = await db.LoyaltyEntries.AsNoTracking()
            .Where(e => e.CustomerId == customerId)
            .GroupBy(e => e.Kind)
            .Select(g => new { Kind = g.Key, Sum = g.Sum(x => x.Points) })
            .ToListAsync(ct);
        var balance = rows.Sum(r => r.Sum);
        var earned = rows.Where(r => r.Kind is LoyaltyKind.Earn or LoyaltyKind.Return).Sum(r => r.Sum);
        return (balance, Math.Max(0, earned));
    }

    /// <summary>The customer's programme status for the till. Called by a till that
    /// has just picked the customer (they only have loyalty when hosted by Cloud).</summary>
    public async Task<LoyaltyDto> ForTillAsync(Guid customerId, CancellationToken ct = default)
    {
        var tenant = await settings.GetAsync(ct);
        // When loyalty is unavailable the till still gets a complete DTO with harmless defaults
        // and Enabled false, rather than an error.
        if (!host.IsCloud || !await IsOnAsync(ct))
        {
            return new LoyaltyDto(Enabled: false, Balance: 0, Tier: "",
                PointValue: 1, MinRedeem: 0, MaxRedeemPercent: 0, EarnEvery: 100);
        }

        var rules = LoyaltyRules.From(tenant);
        var (balance, earned) = await TotalsAsync(customerId, ct);
        return new LoyaltyDto(
            Enabled: true, Balance: balance, Tier: rules.TierFor(earned).ToString(),
            PointValue: rules.PointValue, MinRedeem: rules.MinRedeem,
            MaxRedeemPercent: rules.MaxRedeemPercent, EarnEvery: rules.EarnEvery);
    }

    /// <summary>Validates an amount of points paid against the customer's balance and a
    /// bill, and returns the points.</summary>
    public async Task<int> ValidateRedeemAsync(Guid customerId, decimal amount, decimal grandTotal, Tenant tenant, CancellationToken ct = default)
    {
        if (!host.IsCloud) throw new AppException("Paying with points needs head office; use the web POS or back office.", 400);
        if (!await IsOnAsync(ct)) throw new AppException("The loyalty programme is not switched on (Settings, and your plan must include it).", 400);

        var rules = LoyaltyRules.From(tenant);
        // The money amount must be a whole number of points. With PointValue 0.10, an amount of
        // 2.50 gives 25 points, because 25 × 0.10 matches exactly. An amount of 2.55 rounds to 26
        // points, worth 2.60, which is off by 0.05 and is rejected. The 0.005 tolerance absorbs
        // cent-level rounding.
        var points = (int)Math.Round(amount / rules.PointValue, MidpointRounding.AwayFromZero);
        if (points <= 0 || Math.Abs(points * rules.PointValue - amount) > 0.005m)
            throw new AppException($"Points are worth {rules.PointValue:N2} each; use a whole number of points.", 400);
        if (points < rules.MinRedeem)
            throw new AppException($"Spend at least {rules.MinRedeem} points at a time.", 400);
        // The cap is the largest whole-point amount within the percentage. For a grandTotal of
        // 47.03 at 20% with PointValue 0.10, 9.406 divided by 0.10 is 94.06, floored to 94 points,
        // which caps the payment at 9.40.
        var maxMoney = Math.Floor(grandTotal * rules.MaxRedeemPercent / 100m / rules.PointValue) * rules.PointValue;
        if (amount > maxMoney + 0.005m)
            throw new AppException($"Points can pay for at most {rules.MaxRedeemPercent}% of a bill ({maxMoney:N2} here).", 400);
        // The balance is checked last, after the cheaper checks, against the ledger as saved;
        // entries only added to the context are not counted.
        var (balance, _) = await TotalsAsync(customerId, ct);
        if (points > balance)
            throw new AppException($"The customer has only {balance:N0} points.", 400);
        return points;
    }

    /// <summary>Earn points for a just-posted paying sale and reverse the earn of a
    /// return. Adds the entries to the context; the caller saves. A sale that already
    /// has its points entries is left alone.</summary>
    public async Task OnSalePostedAsync(Sale sale, CancellationToken ct = default)
    {
        // A sale without a customer earns nothing; it simply returns, with no error, because this
        // runs during posting.
        if (!host.IsCloud || sale.CustomerId is not { } cid) return;

        var tenant = await settings.GetAsync(ct);
        if (!await IsOnAsync(ct)) return;
        var rules = LoyaltyRules.From(tenant);

        // Already booked (e.g. an ack was replayed): nothing to add.
        if (await db.LoyaltyEntries.AnyAsync(e => e.SaleId == sale.Id
                && (e.Kind == LoyaltyKind.Earn || e.Kind == LoyaltyKind.Redeem || e.Kind == LoyaltyKind.Return), ct))
            return;

        // Points spent are booked first so that earning is based only on money actually paid.
        if (sale.Kind == SaleKind.Sale)
        {
            var paid = sale.Payments.Where(p => p.Method == PaymentMethod.LoyaltyPoints).Sum(p => p.Amount);
            if (paid > 0)
            {
                var r = (int)Math.Round(paid / rules.PointValue, MidpointRounding.AwayFromZero);
                Add(cid, sale, LoyaltyKind.Redeem, -r, "Paid part of the bill with points");
            }
            // Example: GrandTotal 250 with 20 paid in points leaves a base of 230. With EarnEvery
            // 10 that gives floor(23) = 23, and a multiplier of 1.5 makes 34.5, floored to 34
            // points. The tier comes from earned totals before this sale's own Earn entry.
            var base_ = sale.GrandTotal - paid; // the earn rate is per money actually paid (at the tier at the time)
            if (base_ <= 0) return;
            var (_, earned) = await TotalsAsync(cid, ct);
            var mult = LoyaltyRules.MultiplierFor(rules.TierFor(earned));
            var earn = (int)Math.Floor(Math.Floor(base_ / rules.EarnEvery) * mult);
            if (earn > 0) Add(cid, sale, LoyaltyKind.Earn, earn, null);
        }
        else if (sale.ReturnOfSaleId is { } originalId)
        {
            // Goods came back: take back the points the original bill earned, in
            // proportion to the returned value, less what earlier returns took back.
            var original = await db.Sales.AsNoTracking().Where(s => s.Id == originalId)
                .Select(s => new { s.GrandTotal }).FirstOrDefaultAsync(ct);
            // The total of Earn points booked against the original sale.
            var earnedOnOriginal = await db.LoyaltyEntries.AsNoTracking()
                .Where(e => e.SaleId == originalId && e.Kind == LoyaltyKind.Earn)
                .SumAsync(e => (int?)e.Points, ct) ?? 0;
            if (original is null || original.GrandTotal <= 0 || earnedOnOriginal <= 0) return;

            // Earlier returns are found through Return entries whose sale is a return of the same
            // original. Their points are stored negative, so negating the sum gives a positive
            // count of points already taken back.
            var alreadyBack = -(await db.LoyaltyEntries.AsNoTracking()
                .Where(e => e.Kind == LoyaltyKind.Return
                            && db.Sales.Any(r => r.Id == e.SaleId && r.ReturnOfSaleId == originalId))
                .SumAsync(e => (int?)e.Points, ct) ?? 0);
            // The returned share is capped at 1, so a return worth more than the original takes
            // back no more than its earn. Example: original 200 earned 20 points, and a return of
            // 50 gives 0.25 × 20 = 5. If 18 were already taken back, the limit is 20 − 18 = 2, so
            // 2 points are taken.
            var returned = Math.Min(1m, sale.GrandTotal / original.GrandTotal);
            var give = Math.Min((int)Math.Round(earnedOnOriginal * returned, MidpointRounding.AwayFromZero), earnedOnOriginal - alreadyBack);
            if (give > 0) Add(cid, sale, LoyaltyKind.Return, -give, "Goods returned");
        }
    }

    /// <summary>
    /// Only adds the entry to the context; nothing is saved here. Tenant, sale id and document
    /// number come from the sale, and the author comes from the current context.
    /// </summary>
    private void Add(Guid customerId, Sale sale, LoyaltyKind kind, int points, string? note)
        => db.LoyaltyEntries.Add(new LoyaltyEntry
        {
            TenantId = sale.TenantId,
            CustomerId = customerId,
            SaleId = sale.Id,
            SaleDocumentNo = sale.DocumentNo,
            Kind = kind,
            Points = points,
            Note = note,
            CreatedAtUtc = clock.UtcNow,
            CreatedById = ctx.UserId,
        });

    /// <summary>Statement for the customer card: newest first.</summary>
    public async Task<LoyaltyStatement> StatementAsync(Guid customerId, int take = 100, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.SalesEdit, ct);
        var rules = await RulesAsync(ct);
        // Balance and earned cover the whole ledger, while the list shows only the newest take
        // entries, so the lines shown need not add up to the balance.
        var (balance, earned) = await TotalsAsync(customerId, ct);
        var recent = await db.LoyaltyEntries.AsNoTracking()
            .Where(e => e.CustomerId == customerId)
            .OrderByDescending(e => e.CreatedAtUtc)
            .Take(take)
            .Select(e => new LoyaltyLine(e.CreatedAtUtc, e.Kind, e.Points, e.SaleDocumentNo, e.Note))
            .ToListAsync(ct);
        return new LoyaltyStatement(customerId, balance, earned, rules.TierFor(earned), recent);
    }

    /// <summary>Manual correction (a typo at a busy counter). Needs head office.</summary>
    public async Task AdjustAsync(Guid customerId, int points, string reason, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.SalesEdit, ct);
        if (!host.IsCloud) throw new AppException("Adjust points at head office.", 400);
        if (!await IsOnAsync(ct)) throw new AppException("The loyalty programme is not switched on (Settings, and your plan must include it).", 400);
        // points is signed: positive adds and negative removes, and it is limited to ±100,000 per
        // adjustment.
        if (points == 0) throw new AppException("Enter the points to add (or a negative number to remove).", 400);
        if (Math.Abs(points) > 100_000) throw new AppException("That is too many points in one go.", 400);
        reason = Guard.Required(reason, "Reason");
        if (reason.Length > 200) throw new AppException("Reason: 200 characters at most.", 400);

        var customer = await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, ct)
                       ?? throw new NotFoundException("Customer");
        var (balance, _) = await TotalsAsync(customerId, ct);
        // A removal may empty the balance but not take it below zero; adding points is never
        // blocked here.
        if (balance + points < 0)
            throw new AppException($"The customer has only {balance:N0} points; that would take them below zero.", 400);

        db.LoyaltyEntries.Add(new LoyaltyEntry
        {
            TenantId = ctx.TenantId, CustomerId = customerId, Kind = LoyaltyKind.Adjust,
            Points = points, Note = reason, CreatedAtUtc = clock.UtcNow, CreatedById = ctx.UserId,
        });
        // Saving comes before the audit call, so the log describes a change that is already
        // stored. The format "+#;-#" writes the points as +50 or -50.
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Loyalty.Adjust", "Customer", customerId, $"{customer.Name}: {points:+#;-#} points ({reason}).", ct);
    }

    /// <summary>Saves the rules (back office settings).</summary>
    public async Task SaveRulesAsync(decimal earnEvery, decimal pointValue, int minRedeem, int maxPercent, int silverAt, int goldAt, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.SettingsEdit, ct);
        if (earnEvery <= 0 || earnEvery > 1_000_000) throw new AppException("'Spend per point' must be more than zero.", 400);
        if (Money.Round(pointValue) <= 0 || pointValue > 1_000_000) throw new AppException("Point value must be more than zero.", 400);
        if (minRedeem < 0 || minRedeem > 1_000_000) throw new AppException("Minimum points to spend: 0 or more.", 400);
        if (maxPercent < 1 || maxPercent > 100) throw new AppException("Most of a bill points may pay: between 1 and 100 percent.", 400);
        if (silverAt < 0 || goldAt < 0) throw new AppException("Tier thresholds cannot be negative.", 400);
        // A threshold of zero skips the ordering check, so either tier can be left unset without
        // tripping the rule that Gold must be higher than Silver.
        if (silverAt > 0 && goldAt > 0 && goldAt <= silverAt)
            throw new AppException("Gold must need more points than Silver.", 400);
        // A point may not be worth more than the spend that earns it. For example, at one point
        // per 10 spent, a point can be worth at most 10.
        if (pointValue > earnEvery) throw new AppException("A point cannot be worth more than the spend that earns it.", 400);

        // The tenant is loaded with tracking so that changing its properties and calling
        // SaveChangesAsync updates it.
        var tenant = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);
        tenant.LoyaltyEarnEvery = Money.Round(earnEvery);
        tenant.LoyaltyPointValue = Money.Round(pointValue);
        tenant.LoyaltyMinRedeem = minRedeem;
        tenant.LoyaltyMaxRedeemPercent = maxPercent;
        tenant.LoyaltySilverAt = silverAt;
        tenant.LoyaltyGoldAt = goldAt;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Loyalty.Rules", "Tenant", tenant.Id,
            $"Earn 1 point per {tenant.LoyaltyEarnEvery:N2}; 1 point = {tenant.LoyaltyPointValue:N2}; min {minRedeem}; max {maxPercent}% of a bill; Silver {silverAt}, Gold {goldAt}.", ct);
    }

    /// <summary>Top customers of the programme, by current balance (web POS customers /
    /// head-office list). Permission-gated (Sales edit, the same as the statement).</summary>
    public async Task<IReadOnlyList<LoyaltyTopRow>> TopAsync(int take = 50, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.SalesEdit, ct);
        var rules = await RulesAsync(ct);
        // Balances are summed per customer and ranked in the database, and only take rows are
        // fetched. Earned mirrors TotalsAsync: Earn plus Return only.
        var sums = await db.LoyaltyEntries.AsNoTracking()
            .GroupBy(e => e.CustomerId)
            .Select(g => new
            {
                CustomerId = g.Key,
                Balance = g.Sum(x => x.Points),
                Earned = g.Where(x => x.Kind == LoyaltyKind.Earn || x.Kind == LoyaltyKind.Return).Sum(x => x.Points),
            })
            .OrderByDescending(x => x.Balance)
            .Take(take)
            .ToListAsync(ct);
        var ids = sums.Select(s => s.CustomerId).ToList();
        // Names come from a second query keyed by the ranked ids. A customer id found in the
        // ledger but not in Customers shows as "(deleted customer)" with no phone, and keeps its
        // place in the ranking.
        var names = await db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.Phone })
            .ToDictionaryAsync(c => c.Id, ct);
        return sums.Select(s => new LoyaltyTopRow(
            s.CustomerId,
            names.GetValueOrDefault(s.CustomerId)?.Name ?? "(deleted customer)",
            names.GetValueOrDefault(s.CustomerId)?.Phone,
            s.Balance,
            Math.Max(0, s.Earned), rules.TierFor(Math.Max(0, s.Earned)))).ToList();
    }
}
