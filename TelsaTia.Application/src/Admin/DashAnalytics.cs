namespace TelsaTia.Application.Admin;

/// <summary>
/// All dashboard analytics for a date window, in ONE payload.
/// The positional members (From, To, Days, CanMargin, the six Kpis, Trend, Heat, TopProducts,
/// Categories, Payments, Branches, Cashiers, Clamped) are declared once, beside
/// DashboardService.AnalyticsAsync which builds it.
/// </summary>
public sealed partial record DashAnalytics;
