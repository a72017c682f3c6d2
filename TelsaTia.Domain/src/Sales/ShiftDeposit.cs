using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>Cash taken from a branch's takings to a bank account on a business day.</summary>
public class ShiftDeposit : TenantEntity
{
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public Guid? ShiftId { get; set; }
    public Guid BankAccountId { get; set; }
    public string BankAccountName { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public bool IsVoided { get; set; }
    public string? VoidReason { get; set; }
}
