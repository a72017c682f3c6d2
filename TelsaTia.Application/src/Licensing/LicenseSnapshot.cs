/*
 * Holds one tenant's effective licence and decides whether a sale may be taken. CanSell looks at
 * the status first: Suspended and Lapsed never sell. Trial and Active sell when there is no end
 * date, or until the end plus grace. Expired sells only within grace, so an Expired snapshot with
 * no end date cannot sell. For example, an end of 1 March with 7 grace days allows sales through
 * the same time on 8 March. Of builds a snapshot from a stored licence, and Unrestricted is the
 * fallback with zero limits.
 */
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// What a business may do right now.  Limits of 0 mean no limit.
///
/// The effective view of one tenant's licence.  It is never mutated after it
/// is built.
/// </summary>
public sealed record LicenseSnapshot(
    string PackageCode,
    string PackageName,
    LicenseStatus Status,
    DateTime? EndsAtUtc,
    int GraceDays,
    TelsaTia.Domain.Features.FeatureFlags Features,
    int MaxBranches,
    int MaxTerminals,
    int MaxUsers,
    int MaxProducts,
    int MaxSalesPerMonth,
    bool AllowDesktopTill)
{
    /// <summary>
    /// Until when the licence may still be used to take sales.
    /// </summary>
    public DateTime? GraceEndsAtUtc => EndsAtUtc?.AddDays(GraceDays);

    /// <summary>
    /// Whether a sale may be taken.  Selling is what a lapsed customer stops
    /// doing.
    /// </summary>
    public bool CanSell(DateTime nowUtc) => Status switch
    {
        LicenseStatus.Suspended or LicenseStatus.Lapsed => false,
        LicenseStatus.Trial or LicenseStatus.Active => EndsAtUtc is null || nowUtc <= GraceEndsAtUtc,
        LicenseStatus.Expired => nowUtc <= GraceEndsAtUtc,
        _ => false,
    };

    /// <summary>
    /// Copies every field by position in the record's parameter order, so any reordering of those
    /// parameters must be matched here.
    /// </summary>
    public static LicenseSnapshot Of(TenantLicense l) => new(
        l.PackageCode, l.PackageName, l.Status, l.EndsAtUtc, l.GraceDays, l.Features,
        l.MaxBranches, l.MaxTerminals, l.MaxUsers, l.MaxProducts, l.MaxSalesPerMonth, l.AllowDesktopTill);

    /// <summary>
    /// The unlicensed-installation answer: every feature, no limits, not
    /// expiring.
    /// </summary>
    public static readonly LicenseSnapshot Unrestricted = new(
        PackageCode: "",
        PackageName: "Unlicensed",
        Status: LicenseStatus.Active,
        EndsAtUtc: null,
        GraceDays: 0,
        Features: LicenseFeatures.Everything,
        MaxBranches: 0, MaxTerminals: 0, MaxUsers: 0, MaxProducts: 0,
        MaxSalesPerMonth: 0, AllowDesktopTill: true);
}
