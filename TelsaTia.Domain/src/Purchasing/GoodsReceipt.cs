/*
 * Models a goods receipt and works out its money. Recalculate validates every line, totals the
 * lines, turns the bill discount (a percentage or an amount) into a checked amount, spreads it
 * over the lines in LineNo order, then derives each line's net total and its cost per unit over
 * paid plus free units. Each line's BillDiscount, LineTotal and EffectiveUnitCost are outputs of
 * that method and are overwritten on every call, so edits to lines or header reach the totals only
 * after calling it again. BatchId and ReturnedQuantity are filled elsewhere and are not touched
 * here.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Purchasing;

/// <summary>
/// A goods receipt — the event that brings stock in, optionally against a
/// purchase order. Posting adds stock (via a stock adjustment, so one code path
/// moves all stock) and books the supplier bill.
/// </summary>
public class GoodsReceipt : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DocumentNo { get; set; } = ""; // GRN-2026-000031
    public Guid SupplierId { get; set; }
    public Guid? PurchaseOrderId { get; set; }
    public string? SupplierInvoiceNo { get; set; }  // supplier's own bill number
    public DateOnly? SupplierInvoiceDate { get; set; }
    public DateOnly ReceivedDate { get; set; }
    public DateOnly? DueDate { get; set; }          // auto: invoice + rule
    public string? Note { get; set; }

    public decimal SubTotal { get; set; }           // header ex-tax
    public decimal LineDiscountTotal { get; set; }
    public decimal? BillDiscountPercent { get; set; }
    public decimal BillDiscount { get; set; }
    public decimal TaxAmount { get; set; }          // tax-inclusive lines (VAT store)
    public decimal OtherCharges { get; set; }       // freight etc.
    public decimal GrandTotal { get; set; }
    public decimal FreeItemsValue { get; set; }     // sum of Free × UnitCost — cost signal

    public GrnStatus Status { get; set; } = GrnStatus.Draft;
    public Guid? StockAdjustmentId { get; set; }    // set at posting
    public Guid? CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    public List<GoodsReceiptLine> Lines { get; set; } = [];

    /// <summary>
    /// Recomputes totals from the lines, and spreads the bill discount across
    /// the lines (stored as each line's BillDiscount) so item reports stay true
    /// after the header discount. Call after editing lines or the header.
    /// </summary>
    public void Recalculate()
    {
        // Check every line FIRST — quantities, cost and line discount.
        // Validation then uses the exact booked figures, and line.LineTotal =
        // qty × cost − line discount − bill discount reconciles to the totals.
        foreach (var line in Lines)
        {
            if (line.Quantity < 0 || line.FreeQuantity < 0)
                throw new DomainException($"Quantities on '{line.Description}' cannot be negative.");
            // A line with no paid quantity but some free quantity passes this check. Its gross is
            // then 0, so the check below allows only a zero discount on it.
            if (line.Quantity + line.FreeQuantity <= 0)
                throw new DomainException($"'{line.Description}' needs a quantity or a free quantity.");
            if (line.UnitCost < 0)
                throw new DomainException($"Cost on '{line.Description}' cannot be negative.");
            // The ceiling is the rounded gross, the same figure used for SubTotal, so a discount
            // equal to the whole line is accepted.
            var gross = Money.Round(line.Quantity * line.UnitCost);
            if (line.DiscountAmount < 0 || line.DiscountAmount > gross)
                throw new DomainException($"Invalid discount on '{line.Description}'.");

            // Shares are cleared before the spread. If a later check throws, the lines are left
            // with a zero share.
            line.BillDiscount = 0; // recomputed below
        }

        SubTotal = Lines.Sum(l => Money.Round(l.Quantity * l.UnitCost));
        LineDiscountTotal = Lines.Sum(l => l.DiscountAmount);
        var afterLines = SubTotal - LineDiscountTotal;

        // Bill discount — keyed as a percentage OR an amount. Percentage wins
        // when set. Validated on BOTH paths, so the allocation below never
        // hands out negative line bill discounts.
        var bill = BillDiscountPercent is decimal pct
            ? (pct is < 0 or > 100 ? throw new DomainException("Bill discount % must be 0-100.")
                                   : Money.Round(afterLines * pct / 100m))
            : Money.Round(BillDiscount);
        // Both the percentage and the amount path end here. The amount path is rounded first and
        // then cannot exceed what is left after line discounts.
        if (bill < 0 || bill > afterLines)
            throw new DomainException($"Bill discount is more than the bill.");
        BillDiscount = bill;

        // Spread the header discount across lines in proportion to their value —
        // those then are bought at a genuinely lower unit cost — giving the LAST
        // line with a value the exact remainder, so the spread still sums to the header
        // discount precisely; no drift, no separate allocator for the GRN.
        var header = bill;
        // Ordering by LineNo decides which line takes the remainder, namely the highest LineNo
        // whose value is above zero.
        // Lines with equal LineNo keep their list order, because OrderBy is a stable sort.
        var numbered = Lines.OrderBy(l => l.LineNo).ToList();
        var last = numbered.FindLastIndex(l => Money.Round(l.Quantity * l.UnitCost) - l.DiscountAmount > 0);
        for (int i = 0; i < numbered.Count; i++)
        {
            var line = numbered[i];
            var value = Money.Round(line.Quantity * line.UnitCost) - line.DiscountAmount;
            // Example: a bill discount of 30 against 300 after line discounts, with lines worth
            // 100 and 200. The first line gets round(30 × 100 / 300) = 10, and the last line gets
            // the 20 that remains. When afterLines is 0, every share is 0 and no division happens.
            var share = afterLines == 0 ? 0
                : i == last ? header
                : Math.Min(header, Money.Round(bill * value / afterLines));
            // A line's share never exceeds its own net value after its line discount.
            share = Math.Min(share, value); // a line can't be discounted below zero
            line.BillDiscount = share;
            header -= share;
        }

        foreach (var line in Lines)
        {
            // line.LineTotal stays **ex-tax** (the true net of this supplier).
            line.LineTotal = Money.Round(line.Quantity * line.UnitCost)
                             - line.DiscountAmount - line.BillDiscount;
            // Example: 10 units at 5 give 50, less a line discount of 2 and a bill share of 3, for
            // a LineTotal of 45. With 5 free units that is 45 / 15 = 3.0000. Math.Round uses
            // banker's rounding to 4 places here.
            var totalQty = line.Quantity + line.FreeQuantity;
            line.EffectiveUnitCost = totalQty == 0 ? 0
                : Math.Round(line.LineTotal / totalQty, 4);
        }

        // FreeItemsValue only records what the free goods would have cost. It is not part of
        // GrandTotal.
        FreeItemsValue = Lines.Sum(l => Money.Round(l.FreeQuantity * l.UnitCost));
        // This check runs after the lines have already been recomputed, so a throw here leaves the
        // new line figures in place but the header total unchanged.
        if (TaxAmount < 0 || OtherCharges < 0)
            throw new DomainException("Tax and other charges cannot be negative.");
        // Example: a subtotal of 1,000, line discounts of 50, a bill discount of 30, tax of 120
        // and freight of 25 give a grand total of 1,065.
        GrandTotal = SubTotal - LineDiscountTotal - BillDiscount
                     + Money.Round(TaxAmount) + Money.Round(OtherCharges);
    }
}

public class GoodsReceiptLine : Entity
{
    public Guid GoodsReceiptId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public string Description { get; set; } = "";
    public Guid? PurchaseOrderLineId { get; set; }
    public decimal Quantity { get; set; }           // billed, sellable units
    public decimal FreeQuantity { get; set; }       // FOC received
    public decimal UnitCost { get; set; }           // as charged by the supplier
    public decimal DiscountAmount { get; set; }
    public decimal BillDiscount { get; set; }       // the bill discount spread to this line
    /// <summary>Per EX-TAX sellable unit: (Qty × UnitCost − DiscountAmount −
    /// BillDiscount) ÷ (Qty + Free) — this line's true net cost.
    /// Tax and the other charges hit the supplier's bill, not unit cost.</summary>
    public decimal EffectiveUnitCost { get; set; }
    public decimal LineTotal { get; set; }
    public string? BatchNo { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public Guid? BatchId { get; set; }              // set at posting (created/matched)

    /// <summary>Selling price to apply for this line's product on posting, when
    /// the store is configured to apply it — leave it null to leave the
    /// product's price alone.</summary>
    public decimal? SellingPrice { get; set; }

    /// <summary>The printed MRP for this line — captured for label printing,
    /// NEVER applied to your selling price. Lives on the line (not the product)
    /// because MRP matters only for bought-in goods: you don't print a red MRP
    /// strike on your own bakery output.</summary>
    public decimal? Mrp { get; set; }

    public decimal ReturnedQuantity { get; set; } // accumulated on purchase returns
}
