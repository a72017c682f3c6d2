/*
 * Builds the platform owner's cross-tenant view of businesses, licences, usage counts and a
 * dashboard, and lets the owner suspend or restore a business. TenantsAsync does the core work: it
 * loads the tenants, joins each one in memory with its licence, its per-tenant counts and its
 * sales figures, and returns one row per tenant. OverviewAsync, TenantAsync and the dashboard
 * totals all reuse that row list. Other tenant tables are read with IgnoreQueryFilters so that
 * data from every tenant is included.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Support;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// The platform-owner view across every tenant. Ignores the tenant query filters,
/// so it reads all tenant data.
/// </summary>
public sealed class PlatformService(IAppDbContext db, IClock clock)
{
    public async Task<IReadOnlyList<PlatformTenantRow>> TenantsAsync(
        string? search = null, LicenseStatus? status = null, CancellationToken ct = default)
    {
        var tenants = await db.Tenants.AsNoTracking().ToListAsync(ct);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The name filter is a case-insensitive substring match done in memory, after every
            // tenant has been loaded.
            tenants = tenants.Where(t => t.Name.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var ids = tenants.Select(t => t.Id).ToHashSet();

        // ToDictionary throws if one tenant has two licence rows.
        var licenses = (await db.TenantLicenses.AsNoTracking().IgnoreQueryFilters().ToListAsync(ct))
            .Where(l => ids.Contains(l.TenantId))
            .ToDictionary(l => l.TenantId);

        // Each count is grouped by tenant in the database, so the same four queries serve every
        // row.
        var branches  = await CountAsync(db.Branches.IgnoreQueryFilters().Where(b => b.IsActive && !b.IsDeleted), ct);
        var terminals = await CountAsync(db.Terminals.IgnoreQueryFilters().Where(t => t.IsActive), ct);
        var users     = await CountAsync(db.Users.IgnoreQueryFilters().Where(u => u.IsActive && !u.IsDeleted), ct);
        var products  = await CountAsync(db.Products.IgnoreQueryFilters().Where(p => !p.IsDeleted), ct);

        // A clock reading on the 17th at 09:30 gives midnight UTC on the 1st of that month.
        var monthStart = MonthStart(clock.UtcNow);
        // Sales activity comes from the Sales table, not Tenant.LastSeenAtUtc.
        var salesByTenant = await (from s in db.Sales.IgnoreQueryFilters()
                                   where s.OccurredAtUtc >= monthStart && s.Kind == SaleKind.Sale && s.Status == SaleStatus.Completed
                                   group s by s.TenantId into g
                                   select new { Id = g.Key, Count = g.Count() }).ToListAsync(ct);
        var salesThisMonth = salesByTenant.ToDictionary(x => x.Id, x => x.Count);
        // Unlike the monthly count, the last-sale time covers every kind and status of sale over
        // all time.
        var lastSale = await (from s in db.Sales.IgnoreQueryFilters()
                              group s by s.TenantId into g
                              select new { Id = g.Key, Last = g.Max(s => s.OccurredAtUtc) }).ToListAsync(ct);
        var lastSaleUtc = lastSale.ToDictionary(x => x.Id, x => x.Last);

        var rows = tenants.Select(t =>
        {
            // A tenant with no licence row gets the package name "No licence", an empty code and
            // key, no end date and Trial status.
            var lic = licenses.GetValueOrDefault(t.Id);
            return new PlatformTenantRow(
                t.Id, t.Name, t.Pack, t.IsActive, t.CreatedAtUtc,
                lic?.PackageCode ?? "", lic?.PackageName ?? "No licence",
                lic?.Status ?? LicenseStatus.Trial, lic?.EndsAtUtc, lic?.LicenseKey ?? "",
                branches.GetValueOrDefault(t.Id), terminals.GetValueOrDefault(t.Id),
                users.GetValueOrDefault(t.Id), products.GetValueOrDefault(t.Id),
                salesThisMonth.GetValueOrDefault(t.Id),
                lastSaleUtc.TryGetValue(t.Id, out var seen) ? seen : null);
        });

        // The status filter runs after those defaults are applied, so filtering on Trial also
        // returns unlicensed tenants.
        if (status is { } st)
            rows = rows.Where(r => r.Status == st);

        // Rows are ordered newest-created first, and OverviewAsync depends on this order.
        return rows.OrderByDescending(r => r.CreatedAtUtc).ToList();
    }

    public async Task<PlatformOverview> OverviewAsync(CancellationToken ct = default)
    {
        var now = clock.UtcNow;
        // Uses the unfiltered list of every tenant.
        var rows = await TenantsAsync(ct: ct);

        var packages = await db.Packages.AsNoTracking().ToListAsync(ct);
        // Throws if two packages share a code; a row whose code matches no package adds 0 to
        // income.
        var packagePrice = packages.ToDictionary(p => p.Code, p => p.PriceMonthly);

        var monthStart = MonthStart(now);
        var tills = await db.Terminals.AsNoTracking().IgnoreQueryFilters()
            .Where(t => t.IsActive && t.ActivatedAtUtc != null)
            .Select(t => t.LastSeenAtUtc).ToListAsync(ct);
        // A till counts as online when it was seen within the last 15 minutes.
        var tillOnline = tills.Count(s => s is { } last && (now - last).TotalMinutes <= 15);
        // Counts unresolved errors that were last seen within the past seven days.
        var errors = await db.ErrorLogs.IgnoreQueryFilters()
            .CountAsync(e => !e.IsResolved && e.LastSeenAtUtc >= now.AddDays(-7), ct);

        var activeRows = rows.Where(r => r.Status == LicenseStatus.Active).ToList();

        // Because rows are newest first, Take(8) gives the eight most recently created tenants.
        // The attention list is sorted by end date, where null end dates sort first.
        return new PlatformOverview(
            rows.Count,
            rows.Count(r => r.Status == LicenseStatus.Active),
            rows.Count(r => r.Status == LicenseStatus.Trial),
            rows.Count(r => r.Status == LicenseStatus.PastDue),
            rows.Count(r => r.Status == LicenseStatus.Suspended),
            rows.Count(r => r.DaysLeft(now) is >= 0 and <= 7),
            rows.Count(r => r.CreatedAtUtc >= monthStart),
            tillOnline,
            tills.Count - tillOnline,
            errors,
            activeRows.Sum(r => packagePrice.GetValueOrDefault(r.PackageCode)),
            rows.Take(8).ToList(),
            rows.Where(r => r.Status is LicenseStatus.Suspended or LicenseStatus.Cancelled
                            || r.DaysLeft(now) is >= 0 and <= 7)
                .OrderBy(r => r.EndsAtUtc).Take(12).ToList());
    }

    /// <summary>
    /// Builds the full tenant list and then picks one row, throwing NotFoundException when the id
    /// is absent.
    /// </summary>
    public async Task<PlatformTenantRow> TenantAsync(Guid tenantId, CancellationToken ct = default) =>
        (await TenantsAsync(ct: ct)).FirstOrDefault(r => r.TenantId == tenantId)
        ?? throw new NotFoundException("Customer");

    /// <summary>
    /// Returns null when the tenant has no licence.
    /// </summary>
    public Task<TenantLicense?> LicenseAsync(Guid tenantId, CancellationToken ct = default) =>
        db.TenantLicenses.AsNoTracking().IgnoreQueryFilters()
          .FirstOrDefaultAsync(l => l.TenantId == tenantId, ct);

    /// <summary>Suspends or restores a business without deleting anything.</summary>
    public async Task SetTenantActiveAsync(Guid tenantId, bool active, CancellationToken ct = default)
    {
        // Loaded with tracking, so the IsActive change is written by SaveChangesAsync.
        var tenant = await db.Tenants.FirstOrDefaultAsync(x => x.Id == tenantId, ct)
            ?? throw new NotFoundException("Customer");
        tenant.IsActive = active;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The tenant's non-deleted owner account that was updated least recently, read without tracking.
    /// </summary>
    public Task<AppUser?> OwnerAsync(Guid tenantId, CancellationToken ct = default) =>
        db.Users.AsNoTracking().IgnoreQueryFilters()
            .Where(u => u.TenantId == tenantId && u.Role == UserRole.Owner && !u.IsDeleted)
            .OrderBy(u => u.UpdatedAtUtc)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Tenants with no matching rows are absent from the result, so callers use GetValueOrDefault
    /// to read them as 0.
    /// </summary>
    private static async Task<Dictionary<Guid, int>> CountAsync<T>(IQueryable<T> query, CancellationToken ct)
        where T : TenantEntity =>
        (await query.GroupBy(x => x.TenantId).Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct)).ToDictionary(x => x.Key, x => x.Count);

    private static DateTime MonthStart(DateTime now) => new(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
}
