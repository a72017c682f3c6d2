/*
 * What a licence key grants, signed by LicenseTokens.Sign and read back by LicenseTokens.Verify.
 * Serialized with web (camelCase) defaults, so renaming a member breaks existing keys.
 */
namespace TelsaTia.Application.Licensing;

/// <summary>
/// Features is the FeatureFlags bit mask as a number. A null EndsAtUtc means no end date; grace
/// days extend the end date when checking expiry.
/// </summary>
public sealed record LicensePayload(
    Guid LicenseId,
    string Customer,
    string InstallationId,
    string PackageCode,
    string PackageName,
    long Features,
    int MaxBranches,
    int MaxTerminals,
    int MaxUsers,
    int MaxProducts,
    int MaxSalesPerMonth,
    bool AllowDesktopTill,
    DateTime IssuedAtUtc,
    DateTime? EndsAtUtc,
    int GraceDays,
    DateTime? MaintenanceUntilUtc);
