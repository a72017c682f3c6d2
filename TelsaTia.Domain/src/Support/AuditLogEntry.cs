using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Support;

/// <summary>One recorded action: who did what to which record, when and where.</summary>
public class AuditLogEntry : TenantEntity
{
    public DateTime OccurredAtUtc { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public string? BranchName { get; set; }
    public string? TerminalCode { get; set; }
    public AuditSource Source { get; set; }

    public string Action { get; set; } = "";
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public string Summary { get; set; } = "";
}
