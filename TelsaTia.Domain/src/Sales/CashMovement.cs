using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>Money put into or taken out of a drawer (or booked in the back office), other than a sale.</summary>
public class CashMovement : TenantEntity
{
    public string DocumentNo { get; set; } = "";
    public Guid BranchId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? ShiftId { get; set; }
    public CashMovementType Type { get; set; }
    public Guid? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public string? PaidTo { get; set; }
    public string? Note { get; set; }
    public Guid? BankAccountId { get; set; }
    public string? BankAccountName { get; set; }
    public DateTime? DepositedAtUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public bool IsVoided { get; set; }

    /// <summary>
    /// What the movement does to the drawer: cash in and float top-ups add, an adjustment adds its
    /// signed amount, everything else takes out; a voided movement does nothing.
    /// </summary>
    public decimal DrawerEffect => IsVoided ? 0m : Type switch
    {
        CashMovementType.CashIn or CashMovementType.InFloatTopUp or CashMovementType.Adjust => Amount,
        _ => -Amount,
    };
}
