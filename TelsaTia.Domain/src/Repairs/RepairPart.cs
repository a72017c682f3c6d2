/*
 * Records one catalogue item fitted to a repair job, with its description, quantity, selling price
 * and cost snapshotted. RepairJob.PartsTotal prices the job from these rows.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Repairs;

/// <summary>
/// A part fitted to a job. Held here rather than as a counter that gets decremented, so that adding
/// a fourth or a fifth part before ringing up, or removing one, is a row change and not arithmetic:
/// the stock move is computed from the rows when the job closes, and a close is retryable. Priced
/// per part rather than replacing the job figures, so the breakdown can be shown to the device owner.
/// </summary>
public class RepairPart : TenantEntity
{
    public Guid RepairJobId { get; set; }

    /// <summary>A catalogue item, deducted as a sale line on close.</summary>
    public Guid ProductId { get; set; }
    /// <summary>Snapshotted so the job shows the description it was repaired with, not today's name.</summary>
    public string Description { get; set; } = "";
    /// <summary>
    /// Defaults to one, so a part added without a quantity counts as a single unit.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    /// <summary>Snapshots, for the same reason: an estimate is an agreement and shouldn't move with the shelf price.</summary>
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Neither PartsTotal nor Total uses this; both use UnitPrice only.
    /// </summary>
    public decimal UnitCost { get; set; }
}
