/*
 * Records one amount of customer funds applied to one invoice, naming the source document by type
 * and id. A row is flagged as reversed rather than removed.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// Links a piece of customer funds to the invoice it pays down. <see cref="SourceType"/> says where the
/// funds came from (a receipt or the account's own balance). An invoice's balance is its grand total
/// minus the sum of these rows, so the receipt and the allocation are recorded separately and stay auditable.
/// </summary>
public class CustomerAllocation : TenantEntity
{
    public Guid CustomerId { get; set; }

    public CreditSourceType SourceType { get; set; }
    /// <summary>Id of the source document the funds came from.</summary>
    public Guid SourceId { get; set; }
    public Guid InvoiceId { get; set; }

    /// <summary>
    /// For example, a 100.00 invoice with allocations of 60.00 and 25.00 still has 15.00
    /// outstanding.
    /// </summary>
    public decimal Amount { get; set; }
    public DateTime AllocatedAtUtc { get; set; }
    public Guid? CreatedById { get; set; }

    /// <summary>True when the allocation has been reversed.</summary>
    public bool IsReversed { get; set; }
}
