namespace TelsaTia.Application.Admin;

/// <summary>
/// Live admin-wide snapshot for the ops dashboard: the capture moment, every scoped branch with
/// its live status, online and total tills, and pending and rejected totals across scope.
/// The positional members are declared once, beside DashboardService.FleetAsync which builds it.
/// </summary>
public sealed partial record FleetStatus;
