/*
 * Holds one overview row per tenant business, combining plan, licence and usage counts.
 */
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;

namespace TelsaTia.Application.Licensing;

public sealed record PlatformTenantRow(
    Guid TenantId, string Name, IndustryPack Pack, bool IsActive, DateTime CreatedAtUtc,
    string PackageCode, string PackageName, LicenseStatus Status, DateTime? EndsAtUtc, string LicenseKey,
    int Branches, int Terminals, int Users, int Products, int SalesThisMonth, DateTime? LastSaleAtUtc)
{
    /// <summary>
    /// Rounds up, so 3.2 days left gives 4; an end 1.5 days past gives -1; no end date gives null.
    /// </summary>
    public int? DaysLeft(DateTime nowUtc) => EndsAtUtc is { } e ? (int?)Math.Ceiling((e - nowUtc).TotalDays) : null;
}
