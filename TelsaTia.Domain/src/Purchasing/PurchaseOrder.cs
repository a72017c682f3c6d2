/*
 * Holds a purchase order and its lines, and keeps the order's money totals and its receiving
 * status in step with those lines. Recalculate first sets each line's total, then derives the
 * subtotal, applies the bill discount to what is left after line discounts, and sets the grand
 * total. RefreshStatus reads each line's ReceivedQuantity, which goods receipts fill in, and moves
 * an open order between Approved, PartiallyReceived and Received.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Purchasing;

/// <summary>
/// A purchase order — what was ORDERED. Orders nothing on its own: stock and
/// supplier balance only change when the goods are RECEIVED on a goods
/// receipt. So recording (or cancelling) a PO never needs a reversal, and
/// GRN allocations never have to chase a PO.
/// </summary>
public class PurchaseOrder : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DocumentNo { get; set; } = ""; // PO-2026-000014
    public Guid SupplierId { get; set; }
    public DateOnly OrderDate { get; set; }
    public DateOnly? ExpectedDate { get; set; }
    public PurchaseOrderStatus Status { get; set; } = PurchaseOrderStatus.Draft;
    public string? Note { get; set; }

    public decimal SubTotal { get; set; }       // Σ qty × cost
    public decimal DiscountTotal { get; set; }  // line discounts + bill discount
    public decimal? BillDiscountPercent { get; set; }
    public decimal BillDiscount { get; set; }
    public decimal GrandTotal { get; set; }

    public Guid? CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    // Draft → Approved (pre-store flow): Recorded by store staff, authorized
    // by management. Null on PO-direct and migrated PO-less stores.
    public Guid? ApprovedById { get; set; }
    public DateTime? ApprovedAtUtc { get; set; }

    public List<PurchaseOrderLine> Lines { get; set; } = [];

    /// <summary>Recomputes the money totals from the lines + bill discount.</summary>
    public void Recalculate()
    {
        // A line's total here is the rounded quantity times cost less only its own discount. The
        // bill discount stays on the header and is not spread to PO lines.
        foreach (var line in Lines)
            line.LineTotal = Money.Round(line.Quantity * line.UnitCost) - line.DiscountAmount;

        SubTotal = Lines.Sum(l => Money.Round(l.Quantity * l.UnitCost));
        var afterLines = SubTotal - Lines.Sum(l => l.DiscountAmount);
        // A percentage replaces any stored amount. For example, 1,000 left after line discounts at
        // 5% gives 50. With no percentage, the stored amount is kept but capped at the amount
        // after line discounts, so 1,200 against 1,000 becomes 1,000.
        BillDiscount = BillDiscountPercent is decimal p
            ? Money.Round(afterLines * p / 100m)
            : Math.Min(BillDiscount, afterLines);
        DiscountTotal = Lines.Sum(l => l.DiscountAmount) + BillDiscount;
        // For example, a subtotal of 1,100 with 100 of line discounts and a bill discount of 50
        // gives a discount total of 150 and a grand total of 950.
        GrandTotal = SubTotal - DiscountTotal;
    }

    /// <summary>
    /// Derives PartiallyReceived/Received from the received quantities after a
    /// goods receipt against this PO. Only ever moves Approved/Partial/Received —
    /// a Draft, Cancelled or Closed PO is left alone (a draft has nothing received yet).
    /// </summary>
    public void RefreshStatus()
    {
        if (Status is PurchaseOrderStatus.Draft or PurchaseOrderStatus.Cancelled
            or PurchaseOrderStatus.Closed)
            return;

        // An order with no lines has Any false and All true, so it goes straight to Received.
        var anyReceived = Lines.Any(l => l.ReceivedQuantity > 0);
        var allReceived = Lines.All(l => l.ReceivedQuantity >= l.Quantity);
        // Receiving is judged only on Quantity against ReceivedQuantity, so free quantities never
        // hold an order open.
        Status = allReceived ? PurchaseOrderStatus.Received
            : anyReceived ? PurchaseOrderStatus.PartiallyReceived
            : PurchaseOrderStatus.Approved;
    }
}

public class PurchaseOrderLine : Entity
{
    public Guid PurchaseOrderId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; }                 // ordered, sellable units
    public decimal FreeQuantity { get; set; }             // FOC ordered
    public decimal UnitCost { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal ReceivedQuantity { get; set; }         // filled by goods receipts
    public decimal ReceivedFree { get; set; }

    /// <summary>
    /// An over-receipt clamps to zero rather than going negative: ordering 10 and receiving 12
    /// gives 0.
    /// </summary>
    public decimal Outstanding => Math.Max(0, Quantity - ReceivedQuantity);
}
