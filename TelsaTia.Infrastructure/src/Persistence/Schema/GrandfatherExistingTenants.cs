/*
 * Data migration that gives each tenant lacking a licence row an active, yearly licence on the
 * highest-priced package, with all feature flags, the desktop till allowed and no end date. It
 * first adds any default package whose code is missing and saves them, then picks the top plan,
 * then compares all tenant ids with the tenant ids that already hold a licence and adds one
 * licence per gap before a final save. Running it again adds nothing, since every tenant then
 * already has a row.
 */
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Infrastructure.Persistence.Schema;

/// <summary>
/// Give every tenant that already exists a generous, <b>explicit</b> licence.
/// </summary>
/// <remarks>
/// Each tenant without a <see cref="TenantLicense"/> gets the top plan with every feature on,
/// no limits and no end date.
///
/// Idempotent: it inserts only for tenants that have no licence row.
/// </remarks>
public sealed class GrandfatherExistingTenants : IDataMigration
{
    public string Id => "2026-09-24-001-licence-for-existing-tenants";

    public async Task RunAsync(DbContext db, SqlDialect dialect, CancellationToken ct)
    {
        // The cast throws InvalidCastException if the context passed in is any other DbContext
        // type.
        var app = (AppDbContext)db;

        // Ensure the catalogue exists first. Without this, the licences below could point at
        // codes that do not exist in the catalogue.
        foreach (var p in PackageService.Defaults)
            if (!await app.Packages.AnyAsync(x => x.Code == p.Code, ct)) { p.CreatedAtUtc = DateTime.UtcNow; app.Packages.Add(p); }
        // Saved before the next query, because LINQ queries run against the database and would not
        // see packages that were only added to the context.
        await app.SaveChangesAsync(ct);

        // The top plan by monthly price — robust if more are added later, unlike hardcoding
        // "PRO" and silently granting nothing if it were ever retired.
        var top = await app.Packages.AsNoTracking().OrderByDescending(p => p.PriceMonthly).FirstOrDefaultAsync(ct);

        // Read the ids and diff client-side.
        var licensed = await app.TenantLicenses.IgnoreQueryFilters().AsNoTracking()
                                .Select(l => l.TenantId).ToListAsync(ct);

        var tenantIds = await app.Tenants.AsNoTracking()
                                 .Select(t => t.Id).ToListAsync(ct);

        // One timestamp is shared, so every licence in the batch gets identical StartsAtUtc and
        // UpdatedAtUtc values.
        var now = DateTime.UtcNow;
        // Except is a set difference: with tenants A, B and C and an existing licence for B,
        // licences are added for A and C only, and duplicate ids collapse to one.
        foreach (var tenantId in tenantIds.Except(licensed))
        {
            // When no package row exists at all, top is null and the licence takes an empty
            // package id with the PRO and Professional fallbacks.
            app.TenantLicenses.Add(new TenantLicense
            {
                TenantId = tenantId,
                PackageId = top?.Id ?? Guid.Empty,
                PackageCode = top?.Code ?? "PRO",
                PackageName = top?.Name ?? "Professional",
                LicenseKey = TenantLicense.NewKey(),
                Status = LicenseStatus.Active,
                Period = BillingPeriod.Yearly,

                StartsAtUtc = now,
                EndsAtUtc = null,          // not time-limited

                Features = TelsaTia.Domain.Features.FeatureFlags.All,
                MaxBranches = 0, MaxTerminals = 0, MaxUsers = 0,
                MaxProducts = 0, MaxSalesPerMonth = 0,
                AllowDesktopTill = true,

                Note = "Created automatically when licensing was introduced. Move onto a plan when agreed.",
                UpdatedAtUtc = now,
            });
        }

        // All the new licences are written in this one save.
        await app.SaveChangesAsync(ct);
    }
}
