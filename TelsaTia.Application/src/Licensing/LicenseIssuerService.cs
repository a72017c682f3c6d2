/*
 * Issues, lists and revokes signed licence tokens. IssueAsync validates the request and loads the
 * package. It builds a payload in which the request's limits override the package defaults, then
 * signs it with the configured key. It then stores an IssuedLicense row holding the token.
 * ListAsync returns the newest rows, and RevokeAsync flags a row with a reason.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// A null limit falls back to the package value. A null TermMonths gives no end date, and a null
/// MaintenanceMonths gives no maintenance date.
/// </summary>
public sealed record IssueLicenseRequest(
    string Customer, string InstallationId, string PackageCode,
    int? TermMonths, int GraceDays, int? MaintenanceMonths,
    int? MaxBranches, int? MaxTerminals, int? MaxUsers, int? MaxProducts, string? Note);

public sealed class LicenseIssuerService
{
    private readonly IAppDbContext _db;
    private readonly IClock _clock;
    private readonly LicenseKeyOptions _licenseKey;

    public LicenseIssuerService(IAppDbContext db, IClock clock, LicenseKeyOptions options)
    { _db = db; _clock = clock; _licenseKey = options; }

    /// <summary>False when the server holds no signing half.</summary>
    public bool CanSign => !string.IsNullOrWhiteSpace(_licenseKey.SigningKey);

    public async Task<IssuedLicense> IssueAsync(IssueLicenseRequest r, CancellationToken ct = default)
    {
        // Checked first so that nothing is loaded or built without a key, and the later Sign call
        // relies on this check for its non-null key.
        if (!CanSign)
            throw new DomainException("No signing key is configured on this server.");
        if (string.IsNullOrWhiteSpace(r.Customer))
            throw new DomainException("Enter the customer name.");
        if (string.IsNullOrWhiteSpace(r.InstallationId))
            throw new DomainException("Enter the customer's Installation ID.");
        // Grace must be 0 to 90 days inclusive, and a term, when given, must be 1 to 120 months.
        if (r.GraceDays is < 0 or > 90) throw new DomainException("Grace days must be 0 to 90.");
        if (r.TermMonths is { } t && (t < 1 || t > 120))
            throw new DomainException("Term must be 1 to 120 months, or left empty for no end date.");

        var package = await _db.Packages.AsNoTracking().FirstOrDefaultAsync(p => p.Code == r.PackageCode, ct)
            ?? throw new DomainException("Choose a package.");

        // One timestamp serves issue, end and maintenance dates so they line up. AddMonths clamps
        // to the month's last day, so 31 January plus 1 month gives the end of February.
        var now = _clock.UtcNow;
        // The installation ID is trimmed and upper-cased before signing. The sales limit and
        // desktop till permission always come from the package, with no override.
        var payload = new LicensePayload(
            LicenseId: Guid.NewGuid(),
            Customer: r.Customer.Trim(),
            InstallationId: r.InstallationId.Trim().ToUpperInvariant(),
            PackageCode: package.Code,
            PackageName: package.Name,
            (long)package.Features,
            MaxBranches: r.MaxBranches ?? package.MaxBranches,
            MaxTerminals: r.MaxTerminals ?? package.MaxTerminals,
            MaxUsers: r.MaxUsers ?? package.MaxUsers,
            MaxProducts: r.MaxProducts ?? package.MaxProducts,
            MaxSalesPerMonth: package.MaxSalesPerMonth,
            AllowDesktopTill: package.AllowDesktopTill,
            IssuedAtUtc: now,
            EndsAtUtc: r.TermMonths is int tm ? now.AddMonths(tm) : null,
            GraceDays: r.GraceDays,
            MaintenanceUntilUtc: r.MaintenanceMonths is int mm ? now.AddMonths(mm) : null);

        var key = LicenseTokens.Sign(payload, _licenseKey.SigningKey!);

        var row = new IssuedLicense
        {
            LicenseId = payload.LicenseId,
            Customer = payload.Customer,
            InstallationId = payload.InstallationId,
            PackageCode = package.Code,
            IssuedAtUtc = now,
            EndsAtUtc = payload.EndsAtUtc,
            MaintenanceUntilUtc = payload.MaintenanceUntilUtc,
            Token = key,
            Note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim(),
        };
        _db.IssuedLicenses.Add(row);
        // The row is saved only after the token has been signed, so a failure in validation or
        // signing adds no row.
        await _db.SaveChangesAsync(ct);
        return row;
    }

    /// <summary>
    /// Newest first, capped at 500 rows, read without tracking.
    /// </summary>
    public async Task<IReadOnlyList<IssuedLicense>> ListAsync(CancellationToken ct = default) =>
        await _db.IssuedLicenses.AsNoTracking().OrderByDescending(x => x.IssuedAtUtc).Take(500).ToListAsync(ct);

    public async Task RevokeAsync(Guid id, string reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new DomainException("Give a reason.");
        // Loaded with tracking so the flag changes below are written by SaveChangesAsync.
        var row = await _db.IssuedLicenses.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Licence");
        // Revoking an already revoked row succeeds again and replaces the stored reason.
        row.Revoked = true;
        row.RevokedReason = reason.Trim();
        await _db.SaveChangesAsync(ct);
    }
}
