/*
 * Holds one line of a kitchen ticket, tied to its ticket by KitchenTicketId: what to prepare, how
 * many, and an optional note.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>A line as cooked: name + quantity + note, with no price.</summary>
public class KitchenTicketLine : Entity
{
    public Guid KitchenTicketId { get; set; }
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? Note { get; set; }
}
