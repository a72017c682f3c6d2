/*
 * Records one issued license as a log row. The row holds who it was issued for and which
 * installation, the package, the issue time, when the sales and maintenance windows end, whether
 * it was revoked, and the issued token itself.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Licensing;

/// <summary>
/// Every license LicensingAuth has issued — the issued-license log.
/// BlueprintV3 §47.1: "Tenant/node ID, package, validity dates, limits, feature
/// flags, maintenance expiry". Lives on LicensingAuth, not on a store, so a
/// lost/reinstalled store can always see what it was issued — independently of
/// the installation itself.
/// </summary>
public class IssuedLicense : Entity
{
    public Guid LicenseId { get; set; }
    public string Customer { get; set; } = "";
    /// <summary>
    /// This is a string rather than a Guid, matching InstallationInfo.InstallationId.
    /// </summary>
    public string InstallationId { get; set; } = "";
    public string PackageCode { get; set; } = "";
    public DateTime IssuedAtUtc { get; set; }

    // Null = no expiry (lifetime). With an expiry, a store whose server is
    // unreachable keeps selling until this date before it must reconnect.
    public DateTime? EndsAtUtc { get; set; }

    // Maintenance/update-subscription window, separate from the sales
    // license's own expiry — a customer can keep selling past this date
    // (until EndsAtUtc above), but can't take new installer/patch builds
    // until they renew here. Null = no maintenance subscription attached
    // (lifetime, or a sales-only license).
    public DateTime? MaintenanceUntilUtc { get; set; }
    /// <summary>
    /// Revocation is a flag plus an optional reason on the row, so the record and its token stay
    /// readable after revocation.
    /// </summary>
    public bool Revoked { get; set; }
    public string? RevokedReason { get; set; }

    // The signed JWT token this row represents (BlueprintV3 §47.1: "Signed
    // License ID"). Stored here — on LicensingAuth, not on a store — so an
    // already-issued license can always be re-shown to an admin: "Copy last
    // token" copies the exact token a store is running right now.
    public string Token { get; set; } = "";

    public string? Note { get; set; }
}
