using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sync;

/// <summary>A pushed message the cloud rejected, kept until someone marks it handled.</summary>
public class SyncFailure : TenantEntity
{
    public Guid TerminalId { get; set; }
    public Guid MessageId { get; set; }
    public string Type { get; set; } = "";
    public Guid AggregateId { get; set; }
    public string DocumentNo { get; set; } = "";
    public string Error { get; set; } = "";
    public DateTime AtUtc { get; set; }

    public bool IsResolved { get; set; }
    public string? Resolution { get; set; }
}
