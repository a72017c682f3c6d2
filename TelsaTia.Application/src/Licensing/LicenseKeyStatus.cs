namespace TelsaTia.Application.Licensing;

/// <summary> This installation's identifier and what the applied licence key (if any) grants. </summary>
public sealed record LicenseKeyStatus(string InstallationId, bool HasPublicKey, string? Customer, string? PackageName,
    DateTime? EndsAtUtc, DateTime? MaintenanceUntilUtc, DateTime? AppliedIssuedAtUtc);
