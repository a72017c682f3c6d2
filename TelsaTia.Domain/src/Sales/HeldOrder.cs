/*
 * Stores a parked bill for a branch as a JSON snapshot of the cart, with a label, an optional
 * table and the till it came from.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// A bill parked unsettled: a name, a table, the whole cart and its customer, kept as a snapshot so
/// it can be resumed on any till in the branch.
/// </summary>
public class HeldOrder : TenantEntity
{
    public Guid BranchId { get; set; }
    /// <summary>The till that parked it. Resumable on any till in the branch; this only records origin.</summary>
    public Guid TerminalId { get; set; }

    /// <summary>Shown on the hold list; the cashier's note when they gave one, otherwise generated.</summary>
    public string Label { get; set; } = "";
    /// <summary>
    /// The table the bill is held for, if any; null when it was parked without one.
    /// </summary>
    public Guid? TableId { get; set; }

    /// <summary>The cart serialized — items, quantities, prices, customer. Opaque to the server.</summary>
    public string CartJson { get; set; } = "{}";

    public DateTime UpdatedAtUtc { get; set; }
}
