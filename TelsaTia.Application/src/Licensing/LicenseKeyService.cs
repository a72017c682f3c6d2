/*
 * Reports licence status and applies verified keys to the current tenant's licence. StatusAsync
 * verifies the stored key again on every call. ApplyAsync checks permission, signature, target
 * installation, issue order and expiry in that order. It then copies the payload onto the
 * TenantLicense, records the key on the installation row, saves both together and writes an audit
 * entry.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary> Shows this installation's licence-request identifier, verifies and applies a pasted licence key (owner authority). </summary>
public sealed class LicenseKeyService(IAppDbContext db, ICurrentContext ctx, IClock clock, LicenseKeyOptions options,
    InstallationService installs, PermissionService perms, AuditLogService audit)
{
    /// <summary> The identifier to give the developer, what the current key (if any) grants, and whether verification is available. </summary>
    public async Task<LicenseKeyStatus> StatusAsync(CancellationToken ct = default)
    {
        InstallationInfo info = await installs.GetAsync(ct);
        // If the stored key no longer verifies, for example after the public key changes, the
        // grant fields come back null while AppliedIssuedAtUtc still shows the stored value.
        LicensePayload? applied = info.AppliedToken is null ? null : LicenseTokens.Verify(info.AppliedToken, options.PublicKey).Payload;
        return new LicenseKeyStatus(info.InstallationId, !string.IsNullOrWhiteSpace(options.PublicKey), applied?.Customer, applied?.PackageName,
            applied?.EndsAtUtc, applied?.MaintenanceUntilUtc, info.AppliedIssuedAtUtc);
    }

    /// <summary> Verify a pasted key and apply it to this tenant's licence. </summary>
    public async Task<LicensePayload> ApplyAsync(string token, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.LicenseManage, ct);

        (LicensePayload? payload, string? reason) = LicenseTokens.Verify(token, options.PublicKey);
        if (payload is null) throw new DomainException(reason ?? "The licence key is not valid.");

        InstallationInfo info = await installs.GetAsync(ct);

        // A key issued for some OTHER installation is the copied-database case — refuse it plainly.
        if (!string.Equals(payload.InstallationId, info.InstallationId, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("This key was issued for a different installation.");
        // Never downgrade: an older key must not replace a newer one (catches the developer-clock trick).
        if (info.AppliedIssuedAtUtc is { } applied && payload.IssuedAtUtc < applied)
            throw new DomainException("A newer licence key is already in use. An older key cannot replace it.");
        // Grace days extend the end date: a key that ended 10 days ago is accepted with 14 grace
        // days but refused with 7. A key with no end date skips this check.
        if (payload.EndsAtUtc is { } end && clock.UtcNow > end.AddDays(payload.GraceDays))
            throw new DomainException("This licence key has already expired. Ask for a renewed key.");

        TenantLicense? lic = await db.TenantLicenses.FirstOrDefaultAsync(x => x.TenantId == ctx.TenantId, ct);
        // StartsAtUtc is set only when the row is created. An existing licence keeps its start
        // time, and the fields below are overwritten.
        if (lic is null) { lic = new TenantLicense { TenantId = ctx.TenantId, StartsAtUtc = clock.UtcNow }; db.TenantLicenses.Add(lic); }
        lic.PackageId = Guid.Empty;
        lic.PackageCode = payload.PackageCode;
        lic.PackageName = payload.PackageName;
        // The displayed key is the first 12 hex digits of the licence ID in upper case, not the
        // signed token.
        lic.LicenseKey = "KEY-" + payload.LicenseId.ToString("N")[..12].ToUpperInvariant();
        lic.Status = LicenseStatus.Active;
        // No end date means lifetime, and any end date is recorded as a yearly period.
        lic.Period = payload.EndsAtUtc is null ? BillingPeriod.Lifetime : BillingPeriod.Year;
        lic.EndsAtUtc = payload.EndsAtUtc;
        lic.GraceDays = payload.GraceDays;
        lic.Features = (FeatureFlags)payload.Features;
        lic.MaxBranches = payload.MaxBranches;
        lic.MaxTerminals = payload.MaxTerminals;
        lic.MaxUsers = payload.MaxUsers;
        lic.MaxProducts = payload.MaxProducts;
        lic.MaxSalesPerMonth = payload.MaxSalesPerMonth;
        lic.AllowDesktopTill = payload.AllowDesktopTill;
        lic.SuspendedAtUtc = null;
        lic.SuspendedReason = null;
        lic.Note = $"Licensed to {payload.Customer}" + (payload.MaintenanceUntilUtc is { } m ? $", updates until {m:yyyy-MM-dd}" : "");
        lic.UpdatedAtUtc = clock.UtcNow;

        info.AppliedLicenseId = payload.LicenseId;
        info.AppliedIssuedAtUtc = payload.IssuedAtUtc;
        // The trimmed token is kept so that StatusAsync can verify it again later.
        info.AppliedToken = token.Trim();

        // One save stores both the licence and the installation changes. The audit entry is
        // written only after that save succeeds.
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("License.Apply", "TenantLicense", lic.Id,
            $"Licence key applied: {payload.PackageName}, valid until {(payload.EndsAtUtc is { } e ? e.ToString("yyyy-MM-dd") : "no end date")}.", ct);
        return payload;
    }
}
