namespace TelsaTia.Application.Admin;

/// <summary>
/// All dashboard analytics for a date window, in ONE payload.
/// </summary>
public sealed record DashAnalytics(
    DateOnly From,
    DateOnly To,
    int      Days,
    bool     CanSeeMargin,
    Kpi      NetSales,
    Kpi      Transactions,
    Kpi      AverageBasket,
    Kpi      UnitsSold,
    Kpi      Returns,
    Kpi      Margin,
    IReadOnlyList<TrendPoint>           Trend,
    decimal[,]                          HourHeat,
    IReadOnlyList<NamedAmount>          TopProducts,
    IReadOnlyList<NamedAmount>          TopCategories,
    IReadOnlyList<NamedAmount>          Payments,
    IReadOnlyList<BranchBar>            Branches,
    IReadOnlyList<CashierBar>           Cashiers,
    string?  Warning);
