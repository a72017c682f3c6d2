namespace TelsaTia.Application.Fiscal;

using TelsaTia.Domain.Fiscal;

/// <summary>Editable subset of the fiscal settings.</summary>
public sealed record FiscalSettingsEdit(bool Enabled, string Environment, string Tin, string SiteId, FiscalMode SalesMode, string TaxCodeMap, int OfflineMaxHours, decimal OfflineMaxAmount, string AlertEmail, string? Provider = null, string? ConfigJson = null, string? ClientSecret = null);
