/*
 * Stores one product line of a quotation with its quantity, price, discount and tax rate.
 * TaxAmount and LineTotal are outputs written by Quotation.Recalculate, so after any edit they are
 * stale until that runs again.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// One line of a quotation. Like a sale line it snapshots name, price and tax, so a quotation sent
/// today still shows the same numbers next month even if the catalogue moves. Carries no cost: a
/// quotation is an offer and there's nothing to measure profit against.
/// </summary>
public class QuotationLine : Entity
{
    public Guid QuotationId { get; set; }
    public int LineNo { get; set; }

    public Guid ProductId { get; set; }
    public string Description { get; set; } = "";

    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>Line discount, including any bill-wide discount shared out.</summary>
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }

    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
}
