/*
 * Records a return of goods to a supplier as a header with lines. It is data only, with no
 * calculations. Each line can point at the batch it comes off and at the goods receipt line it
 * reverses. The header can point at the receipt and, once posted, at its stock adjustment.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Purchasing;

/// <summary>
/// A purchase return — a supplier takes goods back (faulty, wrong quantity)
/// after you've already received them. Posting creates negative stock and
/// reduces the supplier's balance; it can only come off the receipt's own
/// batches, so cost and the external-batch rule are preserved.
/// </summary>
public class PurchaseReturn : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DocumentNo { get; set; } = ""; // PRTN-2026-000003
    public Guid SupplierId { get; set; }
    public Guid? GoodsReceiptId { get; set; }       // against which receipt
    public DateOnly ReturnDate { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// Nothing in this class derives Total from the lines, so whoever edits the lines must set it.
    /// </summary>
    public decimal Total { get; set; }
    public PurchaseReturnStatus Status { get; set; } = PurchaseReturnStatus.Draft;
    public Guid? StockAdjustmentId { get; set; }    // set at posting
    public Guid? CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    public List<PurchaseReturnLine> Lines { get; set; } = [];
}

public class PurchaseReturnLine : Entity
{
    public Guid PurchaseReturnId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public string Description { get; set; } = "";
    public Guid? BatchId { get; set; }              // which batch it comes off
    // An exact link to the receipt line. Nullable because manual returns and
    // Add Past Bill returns have no GRN — allocation falls back to Description for those.
    public Guid? GoodsReceiptLineId { get; set; }
    public decimal Quantity { get; set; }           // sellable units returned
    public decimal UnitCost { get; set; }           // the receipt's incl-VAT per-unit
    /// <summary>
    /// A line's LineTotal is ex-tax while its UnitCost includes VAT, so the total is not simply
    /// Quantity × UnitCost.
    /// </summary>
    public decimal LineTotal { get; set; }          // ex-tax — reversed on supplier invoices
}
