using TelsaTia.Domain.Fiscal;

namespace TelsaTia.Application.Fiscal;

/// <summary>Monitor dashboard: mode and connectivity, queue counters, and the offline-clock/cap
/// usage figures.</summary>
public sealed record FiscalDashboard(
    bool FeatureOn,
    bool Enabled,
    FiscalMode Mode,
    bool GatewayConfigured,
    bool BreakerOpen,
    int Shadow,
    int Pending,
    int Sent,
    int NeedsAttention,
    int Dead,
    DateTime? OldestPendingUtc,
    decimal PendingAmount,
    int OfflineMaxHours,
    decimal OfflineMaxAmount,
    decimal AgeUsedPercent,
    decimal AmountUsedPercent,
    string Provider = "MRA",
    string ProviderName = "",
    int Submitted = 0);

/// <summary>Monitor queue log: one row per invoice.</summary>
public sealed record FiscalRow(
    Guid Id,
    Guid SaleId,
    FiscalKind Kind,
    string InvoiceNo,
    FiscalStatus Status,
    decimal Total,
    decimal Tax,
    int Attempts,
    DateTime OccurredAtUtc,
    string Warnings,
    string LastError,
    string? FiscalNumber,
    string? ValidationUrl);
