namespace TelsaTia.Application.Purchasing;

/// <summary>
/// Payables aging for one supplier: the balance split into a current bucket and overdue bands
/// (1-30 / 31-60 / 61-90 / over 90 days), with the supplier's unapplied credit alongside.
/// </summary>
public sealed record PayablesAgingRowDto(
    Guid SupplierId,
    string Code,
    string Name,
    decimal Balance,
    decimal Current,
    decimal D1To30,
    decimal D31To60,
    decimal D61To90,
    decimal Over90,
    decimal UnappliedCredit);
