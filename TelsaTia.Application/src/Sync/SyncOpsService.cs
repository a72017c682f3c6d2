/*
 * Read-only rows: per-till sync state with a derived backlog and health label, and per-document
 * rejections with resolution state.
 */
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sync;

public sealed record TillSyncRow(
    Guid TerminalId,
    string Code,
    string Name,
    string BranchName,
    TerminalKind Kind,
    bool Activated,
    bool Online,
    DateTime? LastSeenAtUtc,
    DateTime? LastPushAtUtc,
    DateTime? LastPullAtUtc,
    int Pending,
    int Rejected,
    long Cursor,
    long TenantVersion,
    string? AppVersion,
    string? MachineName,
    string? LastError,
    DateTime? LastErrorAtUtc,
    bool IsActive)
{
    /// <summary>
    /// Clamped at zero, so TenantVersion 12 and Cursor 10 give 2, while a cursor ahead of the
    /// version gives 0.
    /// </summary>
    public long Behind => Math.Max(0, TenantVersion - Cursor);

    /// <summary>
    /// The first matching check wins, so an inactive till reads "disabled" even with rejected or
    /// pending documents.
    /// </summary>
    public string Health =>
        !IsActive ? "disabled" :
        !Activated ? "waiting for activation" :
        !Online ? "offline" :
        Rejected > 0 ? "rejected documents" :
        Pending > 0 ? "sending" :
        Behind > 0 ? "catching up" :
        "in sync";
}

public sealed record SyncFailureRow(
    Guid Id,
    string TillCode,
    string Type,
    string DocumentNo,
    Guid AggregateId,
    string Error,
    DateTime AtUtc,
    bool IsResolved,
    string? Resolution);
