/*
 * Records one entry in a repair job's history: when it happened, who made it, an optional status
 * the job moved to, and free text.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Repairs;

/// <summary>
/// One line of a device's ledger. Appended, never edited or removed: what was known when the job
/// changed hands is the evidence a dispute rests on, and a status move records itself here rather
/// than relying on a note someone remembered to type.
/// </summary>
public class RepairEvent : TenantEntity
{
    public Guid RepairJobId { get; set; }

    public DateTime AtUtc { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>Denormalised so the ledger still reads after the user is renamed or deactivated.</summary>
    public string? UserName { get; set; }

    /// <summary>Null for a plain note; set on a move so the ledger doubles as a status history.</summary>
    public RepairStatus? Status { get; set; }

    /// <summary>
    /// The note, or the wording of the move. It defaults to empty rather than null.
    /// </summary>
    public string Text { get; set; } = "";
}
