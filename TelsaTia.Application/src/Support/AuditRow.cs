using TelsaTia.Domain.Support;

namespace TelsaTia.Application.Support;

/// <summary>One enriched, read-only row of the /support/audit-trail report.</summary>
public sealed record AuditRow(
    DateTime OccurredAtUtc,
    string? UserName,
    string? BranchName,
    string? TerminalCode,
    AuditSource Source,
    string? Action,
    string? EntityType,
    Guid? EntityId,
    string? Summary);
