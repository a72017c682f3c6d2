using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Reports;

/// <summary>
/// Parameters a report runs with. <c>Days</c> is a coverage window in days.
/// </summary>
public sealed record ReportParams(
    DateOnly From,
    DateOnly To,
    Guid? BranchId = null,
    Guid? CategoryId = null,
    Guid? SupplierId = null,
    int Days = 60);

/// <summary>
/// A report: what it is (<see cref="Key"/> · <see cref="Title"/> · <see cref="Group"/>), who is allowed
/// to run it (<see cref="Permission"/>), which inputs it takes (<see cref="Inputs"/>), and whether it needs
/// the cost setting (<see cref="NeedsCost"/>).
/// </summary>
public sealed record ReportDefinition(
    string Key,
    string Title,
    string Group,
    string? Description,
    Permission Permission,
    ReportInputs Inputs,
    bool NeedsCost = false);
