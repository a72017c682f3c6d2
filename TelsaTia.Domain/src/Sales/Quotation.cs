/*
 * Holds a priced offer for a branch and an optional customer, with its lines, validity window,
 * status and totals. Recalculate works out line tax and the totals from the lines. It follows
 * Sale.Recalculate but has no separate bill-discount share. IsExpired judges validity against a
 * date the caller supplies.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// A price offered ahead of time. Not tender, not stock, not a sale: nothing moves and no revenue
/// is recorded. Converting one copies it into a real cart the cashier still rings up, so tax and
/// discounts are recalculated at conversion time against whatever the shop is charging then.
/// </summary>
public class Quotation : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DocumentNo { get; set; } = "";

    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }

    public DateOnly QuoteDate { get; set; }
    public DateOnly ValidUntil { get; set; }

    public QuotationStatus Status { get; set; }
    public string? Note { get; set; }

    /// <summary>The sale produced by converting this; set once and never cleared.</summary>
    public Guid? ConvertedSaleId { get; set; }

    public Guid? CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }

    public List<QuotationLine> Lines { get; set; } = new();

    /// <summary>Past its validity date while still presentable. The other statuses aren't expired, they're finished.</summary>
    public bool IsExpired(DateOnly today) =>
        Status is QuotationStatus.Draft or QuotationStatus.Sent && ValidUntil < today;

    /// <summary>
    /// Tax is worked per line from the rounded gross less DiscountAmount. For 2 × 57.50 at 15% with
    /// no discount, inclusive pricing gives tax 115 × 15 / 115 = 15.00 and LineTotal 115.00.
    /// Exclusive pricing gives tax 17.25 and LineTotal 132.25.
    /// </summary>
    public void Recalculate(bool pricesIncludeTax)
    {
        decimal sub = 0, disc = 0, tax = 0;
        foreach (var l in Lines)
        {
            var lineGross = Money.Round(l.Quantity * l.UnitPrice);
            var taxable = lineGross - l.DiscountAmount;
            l.TaxAmount = pricesIncludeTax
                ? Money.Round(taxable * l.TaxRate / (100 + l.TaxRate))
                : Money.Round(taxable * l.TaxRate / 100);
            l.LineTotal = pricesIncludeTax ? taxable : taxable + l.TaxAmount;

            sub += lineGross;
            disc += l.DiscountAmount;
            tax += l.TaxAmount;
        }
        SubTotal = sub;
        DiscountTotal = disc;
        TaxTotal = tax;
        // Tax is added only for exclusive pricing, because inclusive line prices already contain
        // it. In the example that gives 115.00 against 132.25.
        GrandTotal = pricesIncludeTax ? sub - disc : sub - disc + tax;
    }
}
