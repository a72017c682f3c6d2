namespace TelsaTia.Application.Licensing;

// Back-office dashboard snapshot.

public sealed record PlatformOverview(
    int Tenants,
    int ActiveTenants,
    int Trials,
    int PastDue,
    int Suspended,
    int ExpiringIn7Days,
    int SignUpsThisMonth,
    int TillsOnline,
    int TillsOffline,
    int OpenErrors,
    decimal MonthlyRecurring,
    IReadOnlyList<PlatformTenantRow> Newest,
    IReadOnlyList<PlatformTenantRow> NeedsAttention);
