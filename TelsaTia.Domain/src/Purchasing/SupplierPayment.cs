/*
 * Records money paid to a supplier, and how a payment or another credit is set against individual
 * goods receipts. A SupplierAllocation ties one source, given by SourceType and SourceId, to one
 * receipt with an amount. Voiding a payment and reversing an allocation are both kept as flags on
 * the rows.
 */
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Domain.Purchasing;

public class SupplierPayment : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DocumentNo { get; set; } = ""; // PAY-2026-000002
    public Guid SupplierId { get; set; }
    public DateOnly PaymentDate { get; set; }
    // Same tenders the customer side uses (Sales.PaymentMethod).
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public DateOnly? ChequeDate { get; set; }
    public string? Note { get; set; }
    public bool IsVoided { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public class SupplierAllocation : TenantEntity
{
    public Guid SupplierId { get; set; }
    public SupplierCreditType SourceType { get; set; }
    public Guid SourceId { get; set; }
    /// <summary>
    /// An allocation always names a receipt, because GoodsReceiptId is not nullable.
    /// </summary>
    public Guid GoodsReceiptId { get; set; }
    public decimal Amount { get; set; }
    public DateTime AllocatedAtUtc { get; set; }
    public bool IsReversed { get; set; }
    public Guid? CreatedById { get; set; }
}
