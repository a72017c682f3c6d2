/*
 * Records one payment received from a customer at a branch: its method, amount, reference and
 * date. It carries a void flag instead of being deleted. Any part spent on invoices is recorded in
 * CustomerAllocation rows that name it as their source.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// Money received from a customer, either covering invoices they hold (<see cref="CustomerAllocation"/> rows)
/// or set aside on the customer's account to be spent later through a "credit note"
/// sale. The same payment can partly do both.
/// </summary>
public class CustomerReceipt : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DocumentNo { get; set; } = "";

    public Guid CustomerId { get; set; }
    public DateOnly ReceiptDate { get; set; }

    public PaymentMethod Method { get; set; }
    /// <summary>
    /// The whole sum received. Some of it may go to invoices and the rest stay on the account.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>Cheque number, transfer reference or card slip.</summary>
    public string? Reference { get; set; }
    public string? Note { get; set; }

    /// <summary>Voided rather than deleted, so the ledger can show the reversing entries.</summary>
    public bool IsVoided { get; set; }

    public Guid? CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
