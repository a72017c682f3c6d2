// One dispensing of a controlled drug. Pure data.
namespace TelsaTia.Application.Admin;

/// <summary>
/// Quantity is decimal, so fractional amounts fit; the prescription, prescriber and patient fields
/// are plain strings with no checks here. The positional members are declared once, beside
/// ReportService.ControlledRegisterAsync which builds it (batch and prescription fields nullable).
/// </summary>
public sealed partial record ControlledDrugRow;
