/*
 * Records one signed change to a customer's points. Earn and redeem entries can be tied to the
 * sale that caused them, by id and by document number.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// One points movement on a customer ledger. The customer's balance is the sum of its entries;
/// balances aren't stored separately, so they can't drift. Positive = earned, negative = redeemed
/// or voided.
/// </summary>
public class LoyaltyEntry : TenantEntity
{
    public Guid CustomerId { get; set; }

    /// <summary>Null for manual adjustments and expiries; set for earn/redeem so voiding a sale can
    /// reverse exactly what it did.</summary>
    public Guid? SaleId { get; set; }
    public string? SaleDocumentNo { get; set; }
    public LoyaltyKind Kind { get; set; }
    /// <summary>
    /// Signed, so summing a customer's entries gives the balance: +120 earned and −50 redeemed
    /// leave 70.
    /// </summary>
    public int Points { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid? CreatedById { get; set; }
}
