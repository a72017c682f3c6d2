/*
 * Records a device repair from intake to pickup. It holds the customer and device details, fault
 * and diagnosis, warranty flag, charges, deposits, technician, dates, and the link to the sale
 * that bills it. Parts and Events hang off the job. The money properties are worked out from the
 * labour charge, the parts and the deposit figures rather than stored.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Repairs;

/// <summary>
/// A device taken in for repair, handed back, and — when there is money in it — rung up as a sale
/// through the same counter as anything else. Nothing here touches stock or the till directly: it
/// references products the way a sale line does, so a part is written off exactly once, and
/// closing the job simply drops those parts onto an otherwise ordinary invoice.
/// </summary>
public class RepairJob : TenantEntity
{
    public Guid BranchId { get; set; }
    public string JobNo { get; set; } = "";

    public RepairStatus Status { get; set; }

    /// <summary>Always the same shape as a walk-in bill's customer, so collecting and pickup go through
    /// the one screen the counter already uses.</summary>
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";

    public string DeviceBrand { get; set; } = "";
    public string DeviceModel { get; set; } = "";
    public string? Imei { get; set; }
    public string? Accessories { get; set; }
    public string? ConditionNotes { get; set; }

    public string Fault { get; set; } = "";
    public string? Diagnosis { get; set; }

    /// <summary>A warranty repair: nothing is charged to the customer (see <see cref="Total"/>).</summary>
    public bool IsWarranty { get; set; }
    public string? WarrantyRef { get; set; }

    /// <summary>
    /// EstimateAmount enters neither Total nor BalanceDue. Those are built from LabourCharge and
    /// the parts.
    /// </summary>
    public decimal EstimateAmount { get; set; }
    public decimal LabourCharge { get; set; }

    /// <summary>Deposits taken, as a sum. 0 until someone leaves a deposit. Refunds are kept apart in
    /// <see cref="AdvanceRefunded"/>.</summary>
    public decimal AdvancePaid { get; set; }
    /// <summary>Money handed back on cancellation or rejection.</summary>
    public decimal AdvanceRefunded { get; set; }

    public Guid? TechnicianId { get; set; }

    public DateOnly? PromisedDate { get; set; }

    public DateTime ReceivedAtUtc { get; set; }
    public DateTime? ReadyAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }

    public Guid? CreatedById { get; set; }

    /// <summary>Stamped when the job is rung up. The invoice is what takes payment and stock, so these
    /// are nothing more than a link and an identifier denormalised for the list.</summary>
    public Guid? SaleId { get; set; }
    public string? SaleDocumentNo { get; set; }

    public string? CloseNote { get; set; }

    /// <summary>Parts, summed from their own lines — not taken as figures a user typed.</summary>
    public decimal PartsTotal => Parts.Sum(p => Money.Round(p.Quantity * p.UnitPrice));

    /// <summary>What the bill comes to. Zero for a warranty job even when parts were fitted: the point
    /// of the warranty is that this call isn't chargeable, and the parts still get written off.</summary>
    public decimal Total => IsWarranty ? 0 : Money.Round(LabourCharge + PartsTotal);

    /// <summary>
    /// The deposit still held: 50.00 paid and 20.00 refunded leave 30.00. With labour of 25.00 and
    /// parts of 2 × 15.00, Total is 55.00, so BalanceDue is 25.00. On a warranty job Total is 0,
    /// and BalanceDue floors at 0 rather than going negative.
    /// </summary>
    public decimal AdvanceHeld => AdvancePaid - AdvanceRefunded;

    /// <summary>What still has to be collected at pickup.</summary>
    public decimal BalanceDue => Math.Max(0, Total - AdvanceHeld);

    /// <summary>
    /// Each part's Quantity × UnitPrice is rounded on its own before PartsTotal adds them up.
    /// </summary>
    public List<RepairPart> Parts { get; set; } = new();
    public List<RepairEvent> Events { get; set; } = new();
}
