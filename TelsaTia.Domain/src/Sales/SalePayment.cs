/*
 * Records one tender on a sale. The amount is unsigned, and a return's direction comes from
 * Sale.Sign.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

public class SalePayment : Entity
{
    public Guid SaleId { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    /// <summary>Card slip or cheque number; null for cash.</summary>
    public string? Reference { get; set; }
}
