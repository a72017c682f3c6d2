using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sync;

/// <summary>An event waiting on this host to be pushed to the cloud.</summary>
public class OutboxMessage : TenantEntity
{
    public string Type { get; set; } = "";
    public Guid AggregateId { get; set; }
    public string PayloadJson { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }

    public OutboxStatus Status { get; set; } = OutboxStatus.Pending;
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime? SentAtUtc { get; set; }
}
