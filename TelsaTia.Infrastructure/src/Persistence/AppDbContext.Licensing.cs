/*
 * Maps the licensing, platform, logging, reporting and email entities to tables through one
 * IEntityTypeConfiguration class per entity, each setting column lengths, decimal precision,
 * indexes and any property kept out of the model. The unique indexes are the database's own
 * guards: one package per code, one price per package and currency, one licence per tenant, one
 * setting per key, one platform user per email and one daily summary per branch per day. The Sale
 * class here only adds an index for time-ordered branch queries. The partial AppDbContext at the
 * top declares the DbSets of these entities.
 */
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Notifications;
using TelsaTia.Domain.Reporting;
using TelsaTia.Domain.Support;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

// =====================================================================
// The sets for licensing, platform, support, reporting and e-mail
// =====================================================================
public partial class AppDbContext
{
    public DbSet<Package> Packages { get; set; }
    public DbSet<PackagePrice> PackagePrices { get; set; }
    public DbSet<TenantLicense> TenantLicenses { get; set; }
    public DbSet<InstallationInfo> InstallationInfos { get; set; }
    public DbSet<IssuedLicense> IssuedLicenses { get; set; }
    public DbSet<LicenseRevocation> LicenseRevocations { get; set; }
    public DbSet<AppRelease> AppReleases { get; set; }
    public DbSet<PlatformUser> PlatformUsers { get; set; }
    public DbSet<PlatformSetting> PlatformSettings { get; set; }
    public DbSet<ErrorLog> ErrorLogs { get; set; }
    public DbSet<AuditLogEntry> AuditLogEntries { get; set; }
    public DbSet<SalesDailySummary> SalesDailySummaries { get; set; }
    public DbSet<EmailMessage> EmailMessages { get; set; }
    public DbSet<EmailVerificationCode> EmailVerificationCodes { get; set; }
}

// =====================================================================
// Configurations (co-located to avoid extra files)
// =====================================================================
internal sealed class PackageConfig : IEntityTypeConfiguration<Package>
{
    /// <summary>
    /// Code is capped at 20 characters and must be unique, which backs the data migration's lookups
    /// of packages by code; prices keep two decimal places, so the largest value is
    /// 9999999999999999.99.
    /// </summary>
    public void Configure(EntityTypeBuilder<Package> b)
    {
        b.Property(x => x.Code).HasMaxLength(20);
        b.Property(x => x.Name).HasMaxLength(60);
        b.Property(x => x.Tagline).HasMaxLength(160);
        b.Property(x => x.Description).HasMaxLength(1000);
        b.Property(x => x.Highlights).HasMaxLength(2000);
        b.Property(x => x.CurrencyCode).HasMaxLength(3);
        b.Property(x => x.PriceMonthly).HasPrecision(18, 2);
        b.Property(x => x.PriceYearly).HasPrecision(18, 2);
        b.HasIndex(x => x.Code).IsUnique();

        // HighlightLines is left out of the model, so it gets no column and is never loaded; only
        // Highlights is stored.
        b.Ignore(x => x.HighlightLines);
    }
}

internal sealed class PackagePriceConfig : IEntityTypeConfiguration<PackagePrice>
{
    public void Configure(EntityTypeBuilder<PackagePrice> b)
    {
        b.Property(x => x.CurrencyCode).HasMaxLength(3);
        b.Property(x => x.PriceMonthly).HasPrecision(18, 2);
        b.Property(x => x.PriceYearly).HasPrecision(18, 2);
        // One row per package and currency: a second USD row for the same package fails on insert,
        // while a EUR row for that package is accepted.
        b.HasIndex(x => new { x.PackageId, x.CurrencyCode }).IsUnique();
    }
}

internal sealed class TenantLicenseConfig : IEntityTypeConfiguration<TenantLicense>
{
    public void Configure(EntityTypeBuilder<TenantLicense> b)
    {
        b.Property(x => x.PackageCode).HasMaxLength(20);
        b.Property(x => x.PackageName).HasMaxLength(60);
        b.Property(x => x.LicenseKey).HasMaxLength(30);
        b.Property(x => x.SuspendedReason).HasMaxLength(300);
        b.Property(x => x.Note).HasMaxLength(500);

        // At most one licence per tenant; inserting a second for the same TenantId fails, which is
        // why the existing-tenant migration inserts only for tenants that have no row.
        b.HasIndex(x => x.TenantId).IsUnique();
        // LicenseKey is indexed for lookup but not unique, so the database does not stop two
        // licences sharing a key.
        b.HasIndex(x => x.LicenseKey);
        b.HasIndex(x => x.Status);

        // Grace expiry is derived, so it is not stored.
        b.Ignore(x => x.GraceEndsAtUtc);
    }
}

internal sealed class AppReleaseConfig : IEntityTypeConfiguration<AppRelease>
{
    public void Configure(EntityTypeBuilder<AppRelease> b)
    {
        b.Property(x => x.Product).HasMaxLength(80);
        b.Property(x => x.Version).HasMaxLength(20);
        b.Property(x => x.DownloadUrl).HasMaxLength(500);
        // 64 characters fits a SHA-256 digest written as hexadecimal, which is 32 bytes at two
        // characters each.
        b.Property(x => x.Sha256).HasMaxLength(64);
        b.Property(x => x.Notes).HasMaxLength(2000);
        b.Property(x => x.MinServerVersion).HasMaxLength(20);

        // The index is not unique, so nothing at this level stops two rows for one product and
        // channel both having IsCurrent set.
        b.HasIndex(x => new { x.Product, x.Channel, x.IsCurrent });
    }
}

internal sealed class PlatformSettingConfig : IEntityTypeConfiguration<PlatformSetting>
{
    public void Configure(EntityTypeBuilder<PlatformSetting> b)
    {
        b.Property(x => x.Key).HasMaxLength(80);
        // Each setting key can appear only once.
        b.HasIndex(x => x.Key).IsUnique();
    }
}

internal sealed class PlatformUserConfig : IEntityTypeConfiguration<PlatformUser>
{
    public void Configure(EntityTypeBuilder<PlatformUser> b)
    {
        b.Property(x => x.Email).HasMaxLength(160);
        b.Property(x => x.FullName).HasMaxLength(120);
        b.Property(x => x.PasswordHash).HasMaxLength(300);
        // Emails must be unique among platform users; whether letters differing only in case count
        // as distinct depends on the database collation.
        b.HasIndex(x => x.Email).IsUnique();
    }
}

internal sealed class ErrorLogConfig : IEntityTypeConfiguration<ErrorLog>
{
    public void Configure(EntityTypeBuilder<ErrorLog> b)
    {
        b.Property(x => x.Reference).HasMaxLength(20);
        b.Property(x => x.Kind).HasMaxLength(200);
        b.Property(x => x.Message).HasMaxLength(1000);
        b.Property(x => x.Detail).HasMaxLength(8000);
        b.Property(x => x.Path).HasMaxLength(400);
        b.Property(x => x.Method).HasMaxLength(10);
        b.Property(x => x.UserName).HasMaxLength(120);
        b.Property(x => x.BranchName).HasMaxLength(120);
        b.Property(x => x.TerminalCode).HasMaxLength(20);
        b.Property(x => x.MachineName).HasMaxLength(80);
        b.Property(x => x.AppVersion).HasMaxLength(20);
        b.Property(x => x.ResolvedNote).HasMaxLength(500);
        b.Property(x => x.Fingerprint).HasMaxLength(32);

        // Both of these indexes lead with TenantId, so one tenant's queries can use them: the
        // first for matching a fingerprint, the second for filtering on IsResolved and ordering by
        // LastSeenAtUtc.
        b.HasIndex(x => new { x.TenantId, x.Fingerprint });
        b.HasIndex(x => new { x.TenantId, x.IsResolved, x.LastSeenAtUtc });
        b.HasIndex(x => x.Reference);
        // LastSeenAtUtc on its own serves time-based scans across all tenants.
        b.HasIndex(x => x.LastSeenAtUtc);
    }
}

internal sealed class AuditLogEntryConfig : IEntityTypeConfiguration<AuditLogEntry>
{
    public void Configure(EntityTypeBuilder<AuditLogEntry> b)
    {
        b.Property(x => x.UserName).HasMaxLength(120);
        b.Property(x => x.BranchName).HasMaxLength(120);
        b.Property(x => x.TerminalCode).HasMaxLength(20);
        b.Property(x => x.Action).HasMaxLength(60);
        b.Property(x => x.EntityType).HasMaxLength(60);
        b.Property(x => x.Summary).HasMaxLength(1000);

        // Every audit index starts with TenantId, then narrows by time, by one entity (EntityType
        // plus EntityId) or by one user over time.
        b.HasIndex(x => new { x.TenantId, x.OccurredAtUtc });
        b.HasIndex(x => new { x.TenantId, x.EntityType, x.EntityId });
        b.HasIndex(x => new { x.TenantId, x.UserId, x.OccurredAtUtc });
    }
}

// =====================================================================
// Configurations — reporting
// =====================================================================
internal sealed class SalesDailySummaryConfig : IEntityTypeConfiguration<SalesDailySummary>
{
    public void Configure(EntityTypeBuilder<SalesDailySummary> b)
    {
        // Each name is configured as a decimal property; a name that matches no property on the
        // entity would become a shadow property of that name instead of failing, so a renamed
        // field must be renamed in this list too.
        foreach (var money in new[] { "Gross", "LineDiscount", "BillDiscount", "Tax", "Net", "ReturnValue",
                                      "Cost", "Profit", "Cash", "Card", "Credit", "Other", "CashMovements" })
            b.Property<decimal>(money).HasPrecision(18, 2);

        // One row per branch per day.
        b.HasIndex(x => new { x.TenantId, x.BranchId, x.Day }).IsUnique();

        // Non-unique index for reading every branch's totals for one day within a tenant.
        b.HasIndex(x => new { x.TenantId, x.Day });
    }
}

// =====================================================================
// Convenience index for scanning one branch's sales by time.
// =====================================================================
internal sealed class SaleReportingIndexes : IEntityTypeConfiguration<Sale>
{
    public void Configure(EntityTypeBuilder<Sale> b)
    {
        // Columns go tenant, branch, then time, so a query for one branch over a time range can
        // seek straight to its rows.
        b.HasIndex(x => new { x.TenantId, x.BranchId, x.OccurredAtUtc });
    }
}

// =====================================================================
// Transactional email queue.
// =====================================================================
internal sealed class EmailMessageConfig : IEntityTypeConfiguration<EmailMessage>
{
    public void Configure(EntityTypeBuilder<EmailMessage> b)
    {
        b.Property(x => x.Category).HasMaxLength(20);
        b.Property(x => x.ToAddress).HasMaxLength(256);
        b.Property(x => x.ToName).HasMaxLength(120);
        b.Property(x => x.Subject).HasMaxLength(300);
        b.Property(x => x.LastError).HasMaxLength(500);

        // Pending messages whose retry time has come.
        b.HasIndex(x => new { x.Status, x.NextAttemptUtc });
        // Lets one tenant's messages be found without scanning the whole queue.
        b.HasIndex(x => x.TenantId);
    }
}


internal sealed class EmailVerificationCodeConfig : IEntityTypeConfiguration<EmailVerificationCode>
{
    public void Configure(EntityTypeBuilder<EmailVerificationCode> b)
    {
        b.Property(x => x.Email).HasMaxLength(256);
        b.Property(x => x.CodeHash).HasMaxLength(300);
        // Not unique, so several codes for the same address can exist at once.
        b.HasIndex(x => x.Email);
    }
}
