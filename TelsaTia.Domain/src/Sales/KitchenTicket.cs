/*
 * Records one kitchen or bar ticket at a branch. It stores where the order came from, the station,
 * the label shown against the order, its status, and the times it was created, started, made ready
 * and served, plus its lines.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// A kitchen or bar ticket for a counter or table order.
/// </summary>
public class KitchenTicket : TenantEntity
{
    public Guid BranchId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? TableId { get; set; }

    public string TicketNo { get; set; } = "";

    /// <summary>Free text: Kitchen, Hot bar, Cold bar, Prep.</summary>
    public string Station { get; set; } = "Kitchen";

    /// <summary>Counter slip or the table name or number, what POS shows against the order.</summary>
    public string OrderLabel { get; set; } = "";
    public string? StaffName { get; set; }
    public string? Note { get; set; }

    public KitchenStatus Status { get; set; }

    // timing columns
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? ReadyAtUtc { get; set; }
    public DateTime? ServedAtUtc { get; set; }

    /// <summary>
    /// Starts as an empty list, so lines can be added without a null check.
    /// </summary>
    public List<KitchenTicketLine> Lines { get; set; } = new();
}
