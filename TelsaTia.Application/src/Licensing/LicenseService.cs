// ============================================================================
//  TelsaTia – Application/Licensing/LicenseService.cs
//
//  Answers "what is this tenant licensed for right now" and makes the rest of
//  the backend refuse when the answer runs out: can a till still sell, may a
//  new branch, till, user or product be added, and which features are on.
//
//  Every check reads the tenant's own licence row and derives the numbers
//  from that one row.
//
//  It gates creating NEW things, never using the ones already there. The
//  moment a count drops back under the cap everything comes back, so an
//  expired trial is recoverable instead of being a wall you cannot climb.
// ============================================================================
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Sales;
using LicenseRow = TelsaTia.Domain.Licensing.TenantLicense;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// One cap against what the tenant has actually used, ready to put on a page.
/// </summary>
public sealed record LicenseLimitInfo(LimitKind Kind, string Name, int Used, int Limit)
{
    /// <summary>A limit of zero means no cap on this item at all.</summary>
    public bool Unlimited => Limit <= 0;

    /// <summary>True once there is no headroom left, so the plan will say no to the next one.</summary>
    public bool Reached => !Unlimited && Used >= Limit;

    /// <summary>How far through the allowance the tenant is, for a progress bar.</summary>
    public int Percent => Unlimited ? 0 : (int)Math.Min(100, Math.Round(100m * Used / Limit));
}

/// <summary>
/// Everything the licence page needs in one read, so it is computed the same
/// way the enforcement computes it.
/// </summary>
public sealed record LicenseView(LicenseRow License, LicenseUsage Usage, IReadOnlyList<LicenseLimitInfo> Limits)
{
    /// <summary>
    /// Decides what the current tenant's licence allows and refuses anything beyond it. The licence
    /// row is read once per service instance and cached, and a missing row is cached too. Every
    /// public check starts from that row. When there is no row, each check either returns without
    /// refusing or returns null. The checks for selling, adding items and running the desktop till
    /// each throw an AppException with 402. Usage is counted by separate database queries, and the
    /// same counting rules feed both the refusals and the licence page. The page marks itself as at
    /// a limit as soon as any one cap is reached.
    /// </summary>
    public bool AnyReached => Limits.Any(l => l.Reached);
}

/// <summary>
/// Reads the tenant's licence and refuses the operations the plan does not pay
/// for.
/// </summary>
public sealed class LicenseService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;

    /// <summary>
    /// The row from the first read. It is untracked, so changes made to it are not saved through
    /// this context.
    /// </summary>
    private LicenseRow? _cached;
    /// <summary>
    /// Separates "not read yet" from "read and found no row", so a tenant with no licence is not
    /// queried again on every check.
    /// </summary>
    private bool _looked;

    public LicenseService(IAppDbContext db, ICurrentContext ctx, IClock clock)
    { _db = db; _ctx = ctx; _clock = clock; }

    // ── reading ────────────────────────────────────────────────────────────
    /// <summary>
    /// The tenant's licence, or <c>null</c> when none has ever been recorded.
    /// <para>
    /// A tenant with no licence row is treated as unrestricted. Tenants are
    /// only blocked by a licence that says they may not be.
    /// </para>
    /// </summary>
    public async Task<LicenseRow?> CurrentAsync(CancellationToken ct = default)
    {
        if (_looked) return _cached;
        _looked = true;
        _cached = await _db.TenantLicenses.AsNoTracking()
            .FirstOrDefaultAsync(l => l.TenantId == _ctx.TenantId, ct);
        return _cached;
    }

    /// <summary>The snapshot the portable licence file carries.</summary>
    public async Task<LicenseSnapshot> SnapshotAsync(CancellationToken ct = default)
    {
        var l = await CurrentAsync(ct);
        // With no row, the file gets the unrestricted snapshot, which keeps the
        // no-licence-means-no-limits rule.
        return l is null ? LicenseSnapshot.Unrestricted : LicenseSnapshot.Of(l);
    }

    /// <summary>
    /// The features a computer actually runs, with the plan applied.
    ///
    /// The tenant row is what still offers the switch, but it being
    /// <c>true</c> does not hand the till a feature its plan did not pay for.
    /// </summary>
    public async Task<FeatureFlags> EffectiveFeaturesAsync(FeatureFlags tenantFeatures, CancellationToken ct = default)
    {
        var l = await CurrentAsync(ct);
        // With no licence, the tenant's own switches pass through unchanged; otherwise the plan's
        // features narrow them.
        return l is null ? tenantFeatures : LicenseFeatures.Effective(tenantFeatures, l.Features);
    }

    // ── enforcing ──────────────────────────────────────────────────────────
    /// <summary>
    /// Refuse a sale when the tenant has no licence to make one, or when the
    /// monthly bill cap is used up.
    /// </summary>
    public async Task RequireCanSellAsync(CancellationToken ct = default)
    {
        var l = await CurrentAsync(ct);
        if (l is null) return;

        // The message depends on why selling stopped. Any status other than Suspended or Cancelled
        // is treated as a lapse past the grace period.
        if (!l.CanSell(_clock.UtcNow))
        {
            var message = l.Status switch
            {
                LicenseStatus.Suspended =>
                    "This account is suspended. Please contact support to start selling again.",
                LicenseStatus.Cancelled =>
                    "This subscription has been cancelled. Please contact support.",
                _ =>
                    $"The {l.PackageName} subscription expired on {l.EndsAtUtc:dd MMM yyyy} and the " +
                    "grace period has ended. Renew it to carry on selling.",
            };
            throw new AppException(message, 402);
        }

        // A cap of zero or less means no limit, so the month's bills are only counted when a cap
        // exists. With a cap of 500, 499 issued bills still allows this sale and 500 refuses it.
        if (l.MaxSalesPerMonth > 0)
        {
            var used = await SalesThisMonthAsync(ct);
            if (used >= l.MaxSalesPerMonth)
                throw new AppException(
                    $"The {l.PackageName} plan covers {l.MaxSalesPerMonth:N0} bills a month and " +
                    $"{used:N0} have been issued. Upgrade the plan to carry on.", 402);
        }
    }

    /// <summary>
    /// What the till should say about the subscription right now, or
    /// <c>null</c> when there is nothing worth saying.
    /// </summary>
    public async Task<string?> NoticeAsync(CancellationToken ct = default)
    {
        var l = await CurrentAsync(ct);
        if (l is null) return null;
        var now = _clock.UtcNow;

        // The order matters. Suspended is checked first. Then comes anything that can no longer
        // sell, such as a cancellation or a lapsed grace period. An Expired status that gets this
        // far can still sell, so it is inside its grace period.
        if (l.Status == LicenseStatus.Suspended)
            return "This account is suspended. Selling is switched off.";
        if (!l.CanSell(now))
            return "The subscription has expired. Renew it to carry on selling.";
        if (l.Status == LicenseStatus.Expired)
            return $"Payment is overdue. Selling stops on {l.GraceEndsAtUtc:dd MMM yyyy}.";

        // Only applies when DaysLeft gives a value. A value of zero or less means the term is over
        // but selling still works. One to seven days gives a warning, for example a Trial with 3
        // days left gets the trial message. More than seven says nothing.
        if (l.DaysLeft(now) is { } days)
        {
            if (days <= 0) return $"The subscription ended. The grace period runs out on {l.GraceEndsAtUtc:dd MMM yyyy}.";
            if (days <= 7) return l.Status == LicenseStatus.Trial
                ? $"The trial ends in {days} day(s). Choose a plan to keep selling."
                : $"The subscription renews in {days} day(s).";
        }
        return null;
    }

    /// <summary>
    /// Refuse creating a new thing when the plan's cap for it is reached.
    ///
    /// <para>
    /// <paramref name="adding"/> is how many NEW rows this call is about to
    /// create. It is checked against the same counts the licence page reports.
    /// </para>
    /// </summary>
    public async Task RequireHeadroomAsync(LimitKind kind, int adding = 1, CancellationToken ct = default)
    {
        var l = await CurrentAsync(ct);
        if (l is null) return;

        // This runs before the cap lookup, so an inactive subscription is refused even for items
        // with no cap.
        if (!l.CanGrow(_clock.UtcNow))
            throw new AppException(
                $"The {l.PackageName} subscription is not active, so nothing new can be added. Renew it first.", 402);

        var limit = LimitOf(l, kind);
        if (limit <= 0) return;                       // no cap on this one

        var used = await UsedAsync(kind, ct);
        // The rows about to be added count against the cap. With a limit of 5 and 4 in use, adding
        // 1 passes (5 is not over 5) and adding 2 is refused (6 is over 5).
        if (used + adding > limit)
            throw new AppException(
                $"The {l.PackageName} plan allows {limit:N0} {Name(kind).ToLowerInvariant()} " +
                $"and {used:N0} are in use. Upgrade the plan to add more.", 402);
    }

    /// <summary>
    /// Refuse a tenant whose plan is browser-only.
    /// </summary>
    public async Task RequireDesktopTillAsync(CancellationToken ct = default)
    {
        var l = await CurrentAsync(ct);
        // The property pattern only matches a non-null row, so a tenant with no licence may run
        // the desktop till.
        if (l is { AllowDesktopTill: false })
            throw new AppException(
                $"The {l.PackageName} plan is browser POS only. Upgrade to run the desktop till.", 402);
    }

    /// <summary>The licence page, with usage measured the way the caps are enforced.</summary>
    public async Task<LicenseView?> ViewAsync(CancellationToken ct = default)
    {
        var l = await CurrentAsync(ct);
        if (l is null) return null;
        var u = await UsageAsync(ct);
        // The display names here match what Name returns for each kind. Each cap of zero shows as
        // unlimited with 0 percent.
        var limits = new List<LicenseLimitInfo>
        {
            new(LimitKind.Branches, "Branches", u.Branches, l.MaxBranches),
            new(LimitKind.Terminals, "Tills", u.Terminals, l.MaxTerminals),
            new(LimitKind.Users, "Users", u.Users, l.MaxUsers),
            new(LimitKind.Products, "Products", u.Products, l.MaxProducts),
            new(LimitKind.SalesPerMonth, "Bills this month", u.SalesThisMonth, l.MaxSalesPerMonth),
        };
        return new LicenseView(l, u, limits);
    }

    /// <summary>Measures the tenant's database against each cap, the same way the enforcement does.</summary>
    public async Task<LicenseUsage> UsageAsync(CancellationToken ct = default)
    {
        // The counts are awaited one after another because a single EF Core context does not
        // support concurrent queries. Branches, tills and users only count when active, while
        // every product row counts.
        var branches = await _db.Branches.CountAsync(b => b.IsActive, ct);
        var terminals = await _db.Terminals.CountAsync(t => t.IsActive, ct);
        var users = await _db.Users.CountAsync(u => u.IsActive, ct);
        var products = await _db.Products.CountAsync(ct);
        var monthBills = await SalesThisMonthAsync(ct);
        return new LicenseUsage(branches, terminals, users, products, monthBills);
    }

    // ── helpers ────────────────────────────────────────────────────────────
    private async Task<int> SalesThisMonthAsync(CancellationToken ct)
    {
        // The month by UTC.
        var now = _clock.UtcNow;
        // Midnight UTC on the first day of the current month. Any moment in a month maps to the
        // start of that same month.
        var from = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Only completed sales count; cancellation bills are left out.
        return await _db.Sales.CountAsync(s => s.OccurredAtUtc >= from && s.Kind == SaleKind.Sale && s.Status == SaleStatus.Completed, ct);
    }

    /// <summary>
    /// Uses the same filters as UsageAsync, so a refusal quotes the same number the licence page
    /// shows. Any kind other than the four named ones is counted as this month's bills.
    /// </summary>
    private Task<int> UsedAsync(LimitKind kind, CancellationToken ct) => kind switch
    {
        LimitKind.Branches => _db.Branches.CountAsync(b => b.IsActive, ct),
        LimitKind.Terminals => _db.Terminals.CountAsync(t => t.IsActive, ct),
        LimitKind.Users => _db.Users.CountAsync(u => u.IsActive, ct),
        LimitKind.Products => _db.Products.CountAsync(ct),
        _ => SalesThisMonthAsync(ct),
    };

    /// <summary>
    /// Mirrors UsedAsync. The fallback arm gives the monthly bill cap for every kind that is not
    /// named.
    /// </summary>
    private static int LimitOf(LicenseRow l, LimitKind kind) => kind switch
    {
        LimitKind.Branches => l.MaxBranches,
        LimitKind.Terminals => l.MaxTerminals,
        LimitKind.Users => l.MaxUsers,
        LimitKind.Products => l.MaxProducts,
        _ => l.MaxSalesPerMonth,
    };

    /// <summary>Display name for a limit, also used to word the refusals.</summary>
    public static string Name(LimitKind kind) => kind switch
    {
        LimitKind.Branches => "Branches",
        LimitKind.Terminals => "Tills",
        LimitKind.Users => "Users",
        LimitKind.Products => "Products",
        _ => "Bills per month",
    };
}
