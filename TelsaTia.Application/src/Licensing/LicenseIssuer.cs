/*
 * Keeps one licence per tenant in step with a package. Copy snapshots the package's id, code,
 * name, features, limits and desktop-till flag onto the licence, so later package edits reach a
 * licence only through ChangePlanAsync. IssueTrialAsync adds the licence to the context and leaves
 * saving to the caller. The other public methods load the tenant's licence, change it and save at
 * once.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

public sealed class LicenseIssuer(IAppDbContext db, IClock clock)
{
    /// <summary>
    /// Returns an already-completed task. With 14 trial days the licence is Trial and ends 14 days
    /// from now. With 0 it is Active, keeps the Trial period and ends a month from now.
    /// </summary>
    public Task<TenantLicense> IssueTrialAsync(Guid tenantId, Package package, CancellationToken ct = default)
    {
        var now = clock.UtcNow;
        var lic = new TenantLicense
        {
            TenantId = tenantId,
            LicenseKey = TenantLicense.NewKey(),
            Status = package.TrialDays > 0 ? LicenseStatus.Trial : LicenseStatus.Active,
            Period = BillingPeriod.Trial,
            StartsAtUtc = now,
            EndsAtUtc = package.TrialDays > 0 ? now.AddDays(package.TrialDays) : now.AddMonths(1),
            UpdatedAtUtc = now,
        };
        Copy(package, lic);
        db.TenantLicenses.Add(lic);
        return Task.FromResult(lic);
    }

    public async Task<TenantLicense> ChangePlanAsync(Guid tenantId, Package package, BillingPeriod period, DateTime? endsAtUtc, CancellationToken ct = default)
    {
        var lic = await LoadAsync(tenantId, ct);
        Copy(package, lic);
        lic.Period = period;
        lic.Status = LicenseStatus.Active;
        lic.SuspendedAtUtc = null;
        lic.SuspendedReason = null;
        // An explicit end date wins. Otherwise Yearly ends a year from now, Lifetime has no end,
        // and any other period ends a month from now, counted from today rather than from the old
        // end.
        lic.EndsAtUtc = endsAtUtc ?? (period switch
        {
            BillingPeriod.Yearly => clock.UtcNow.AddYears(1),
            BillingPeriod.Lifetime => null,
            _ => clock.UtcNow.AddMonths(1),
        });
        lic.UpdatedAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        return lic;
    }

    public async Task<TenantLicense> ExtendAsync(Guid tenantId, int months, CancellationToken ct = default)
    {
        var lic = await LoadAsync(tenantId, ct);
        // Counts from the later of the current end and now. A licence ending in 10 days, extended
        // 2 months, gains 2 months past that end. One that has expired or has no end runs 2 months
        // from now. Zero or negative months count as 1.
        var baseline = lic.EndsAtUtc is { } e && e > clock.UtcNow ? e : clock.UtcNow;
        lic.EndsAtUtc = baseline.AddMonths(Math.Max(1, months));
        lic.Status = LicenseStatus.Active;
        lic.SuspendedAtUtc = null;
        lic.SuspendedReason = null;
        lic.UpdatedAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        return lic;
    }

    public async Task<TenantLicense> SetStatusAsync(Guid tenantId, LicenseStatus status, string? reason, CancellationToken ct = default)
    {
        var lic = await LoadAsync(tenantId, ct);
        lic.Status = status;
        // Only Suspended records a time and reason; any other status clears both and ignores the
        // reason.
        lic.SuspendedAtUtc = status == LicenseStatus.Suspended ? clock.UtcNow : null;
        lic.SuspendedReason = status == LicenseStatus.Suspended ? reason : null;
        lic.UpdatedAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        return lic;
    }

    public async Task<TenantLicense> SetLimitsAsync(Guid tenantId,
        int? branches, int? terminals, int? users, int? products, int? salesPerMonth, string? note,
        CancellationToken ct = default)
    {
        var lic = await LoadAsync(tenantId, ct);
        // A null argument leaves that limit alone and negatives clamp to 0. A null note keeps the
        // old note; any other note is trimmed.
        if (branches is { } b) lic.MaxBranches = Math.Max(0, b);
        if (terminals is { } t) lic.MaxTerminals = Math.Max(0, t);
        if (users is { } u) lic.MaxUsers = Math.Max(0, u);
        if (products is { } p) lic.MaxProducts = Math.Max(0, p);
        if (salesPerMonth is { } s) lic.MaxSalesPerMonth = Math.Max(0, s);
        if (note is not null) lic.Note = note.Trim();
        lic.UpdatedAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        return lic;
    }

    /// <summary>
    /// Bypasses global query filters on licences and throws NotFoundException when the tenant has
    /// none.
    /// </summary>
    private async Task<TenantLicense> LoadAsync(Guid tenantId, CancellationToken ct)
        => await db.TenantLicenses.IgnoreQueryFilters().FirstOrDefaultAsync(l => l.TenantId == tenantId, ct)
           ?? throw new NotFoundException("Licence");

    private static void Copy(Package p, TenantLicense l)
    {
        l.PackageId = p.Id;
        l.PackageCode = p.Code;
        l.PackageName = p.Name;
        l.Features = p.Features;
        l.MaxBranches = p.MaxBranches;
        l.MaxTerminals = p.MaxTerminals;
        l.MaxUsers = p.MaxUsers;
        l.MaxProducts = p.MaxProducts;
        l.MaxSalesPerMonth = p.MaxSalesPerMonth;
        l.AllowDesktopTill = p.AllowDesktopTill;
    }
}
