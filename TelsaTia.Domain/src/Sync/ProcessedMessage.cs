using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sync;

/// <summary>A pushed message already applied; its Id is the message id, so a repeat is a duplicate.</summary>
public class ProcessedMessage : TenantEntity
{
    public Guid TerminalId { get; set; }
    public string Type { get; set; } = "";
    public DateTime ProcessedAtUtc { get; set; }
}
