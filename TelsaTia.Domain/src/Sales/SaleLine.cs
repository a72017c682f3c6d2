/*
 * Holds one sold or returned item as snapshotted at sale time: description, price, discounts, tax
 * rate and cost, plus optional batch, serial, warranty and excise data. Sale.AddLine creates it
 * with the pricing inputs, and Sale.ApplyBillDiscount sets BillDiscount. Sale.Recalculate then
 * writes TaxAmount and LineTotal from those inputs.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

public class SaleLine : Entity
{
    public Guid SaleId { get; set; }
    public int LineNo { get; set; }

    public Guid? ReturnOfLineId { get; set; }

    public Guid ProductId { get; set; }
    public Guid? BatchId { get; set; }

    /// <summary>Snapshot at sale time so the receipt stays readable after the product is renamed.</summary>
    public string Description { get; set; } = "";

    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Rounded by Sale.AddLine and bounded there by quantity × price. Recalculate subtracts it
    /// before working out tax.
    /// </summary>
    public decimal DiscountAmount { get; set; }
    /// <summary>A share of the bill-wide discount. Kept apart from <see cref="DiscountAmount"/> so reports can break "special" and "bill-wide" apart.</summary>
    public decimal BillDiscount { get; set; }
    public decimal TaxRate { get; set; }

    /// <summary>
    /// TaxAmount and LineTotal are written by Sale.Recalculate. With inclusive prices LineTotal
    /// equals NetAmount, and with exclusive prices it is NetAmount plus TaxAmount.
    /// </summary>
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }

    /// <summary>Frozen at sale time for profit reporting.</summary>
    public decimal UnitCost { get; set; }

    /// <summary>The catalogue price when this line was added, so a changed price can be shown as what
    /// it was. Zero on lines written before this existed.</summary>
    public decimal ListPrice { get; set; }
    /// <summary>True when the cashier typed a price other than the catalogue one — kept apart from a
    /// normal discount so the control register can answer "how often does a till price below list".</summary>
    public bool PriceOverridden { get; set; }
    /// <summary>True when the cashier edited the item's name on the receipt.</summary>
    public bool NameEdited { get; set; }
    /// <summary>The discount rule behind this line's <see cref="DiscountAmount"/>, so the sales
    /// summary can say which promotion cost what. Null for a manual discount.</summary>
    public Guid? DiscountRuleId { get; set; }
    /// <summary>Snapshot of the rule's name, for the same reason as <see cref="Description"/>.</summary>
    public string? DiscountRuleName { get; set; }
    /// <summary>Excise charged on this line, on top of <see cref="TaxAmount"/> — a charge the shop
    /// collects for the government and passes on, booked apart from tax.</summary>
    public decimal ExciseDuty { get; set; }
    /// <summary>Pure-alcohol litres this line sold, which is what a volume-based excise is worked out
    /// from. Zero on everything that isn't alcohol.</summary>
    public decimal AlcoholLitres { get; set; }
    /// <summary>Manufacturer serial for a per-unit item, snapshotted so the receipt keeps it even if
    /// the item is later issued again against a different sale.</summary>
    public string? SerialNo { get; set; }
    /// <summary>The warranty end date for the serial sold on this line, printed on the receipt.</summary>
    public DateOnly? WarrantyUntil { get; set; }

    /// <summary>
    /// This is the same base that Recalculate taxes. Quantity 2, price 57.50, discount 5.00 and a
    /// bill share of 1.00 give 115.00 − 5.00 − 1.00 = 109.00. ExciseDuty is not part of it.
    /// </summary>
    public decimal NetAmount => Money.Round(Quantity * UnitPrice) - DiscountAmount - BillDiscount;
}
