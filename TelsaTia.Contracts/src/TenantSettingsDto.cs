using TelsaTia.Domain.Features;

namespace TelsaTia.Contracts;

/// <summary>
/// The slice of tenant config a branch device needs to render and bill correctly.
///
/// Why a DTO (and not the Tenant aggregate directly)?
/// • The aggregate exposes behaviour (`ChangeFeatures`, `Rename`) and would serialize private
///   state like the projection version. The wire shape is intentionally smaller.
///
/// Why denormalise `Pack` + `Features` together: the device applies both at once — the pack
/// is the UI vertical (icons, sub-modules) and features are the feature-flag map. Splitting
/// them would force the device to apply two writes that must be consistent.
/// </summary>
public sealed record TenantSettingsDto(
    Guid TenantId,
    string Name,
    IndustryPack Pack,
    FeatureFlags Features,
    string CurrencyCode,
    bool PricesIncludeTax,
    string ReceiptFooter,
    // Reporting identity — push letterheads. All optional.
    string? ReportTitle = null,
    string? ReportHeaderLines = null,
    string? ReportFooter = null,
    string? PackageName = null,          // the licensed tier, e.g. "Professional" — shown on the register
    // Licence state. The device gates on this: while Active, clients serve cached bills
    // indefinitely; once expired they work for LicenseGraceDays more, then go read-only.
    int LicenseStatus = 1,
    DateTime? LicenseEndsAtUtc = null,
    int LicenseGraceDays = 0,
    // TZ liquor licence number — printed on the EFD receipt footer. NULL on KE tenants.
    string? ExciseLicenceNo = null,
    // "0,6" — TZ dry-day weekdays (0=Mon..6=Sun). Device enforces the sales restriction.
    string? DryDays = null,
    // Tenant local-time offset (Africa/Dar_es_Salaam = 180). Devices display/reason in
    // the tenant's time, never the POS machine's clock. NULL -> device falls back to UTC.
    int? UtcOffsetMinutes = null);
