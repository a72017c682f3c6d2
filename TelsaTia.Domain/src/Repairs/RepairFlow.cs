/*
 * Defines the allowed status moves for repair jobs as a table from each status to its permitted
 * next statuses. From lists the choices for a status and CanMove tests a single move. Both read
 * the same table, so editing one entry changes both. No entry lists Delivered as a target, so
 * CanMove never allows a move into Delivered.
 */
namespace TelsaTia.Domain.Repairs;

/// <summary>
/// Where each status is allowed to go next. Kept in the domain rather than the page so the same
/// rules hold wherever a repair is moved from, and so an illegal jump fails the same way everywhere.
/// </summary>
public static class RepairFlow
{
    /// <summary>
    /// Rejected, Cancelled and Delivered map to empty arrays, so nothing moves out of them. Ready
    /// can only go back to InRepair.
    /// </summary>
    private static readonly Dictionary<RepairStatus, RepairStatus[]> Next = new()
    {
        [RepairStatus.Received]     = [RepairStatus.Diagnosing, RepairStatus.Quoted, RepairStatus.InRepair, RepairStatus.Rejected, RepairStatus.Cancelled],
        [RepairStatus.Diagnosing]   = [RepairStatus.Quoted, RepairStatus.InRepair, RepairStatus.WaitingParts, RepairStatus.Rejected, RepairStatus.Cancelled],
        [RepairStatus.Quoted]       = [RepairStatus.Approved, RepairStatus.Rejected, RepairStatus.Cancelled],
        [RepairStatus.Approved]     = [RepairStatus.InRepair, RepairStatus.WaitingParts, RepairStatus.Cancelled],
        [RepairStatus.InRepair]     = [RepairStatus.WaitingParts, RepairStatus.Ready, RepairStatus.Rejected],
        // Coming back to InRepair is allowed: the part has arrived.
        [RepairStatus.WaitingParts] = [RepairStatus.InRepair, RepairStatus.Ready, RepairStatus.Cancelled, RepairStatus.Rejected],
        // Pickup only from Ready, and only via the close action so it stamps ClosedAt.
        [RepairStatus.Ready]        = [RepairStatus.InRepair],
        [RepairStatus.Rejected]     = [],
        [RepairStatus.Cancelled]    = [],
        [RepairStatus.Delivered]    = [],
    };

    /// <summary>
    /// For a status missing from the table, indexing throws KeyNotFoundException; CanMove indexes
    /// the same way.
    /// </summary>
    public static IReadOnlyList<RepairStatus> From(RepairStatus s) => Next[s];

    public static bool CanMove(RepairStatus from, RepairStatus to) => Next[from].Contains(to);

    /// <summary>True until the device has been delivered back.</summary>
    public static bool IsOpen(RepairStatus s) => s != RepairStatus.Delivered;
}
