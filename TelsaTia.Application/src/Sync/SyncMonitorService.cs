/*
 * Builds a read-only sync picture for the owner and lets one sync failure be marked resolved.
 * OverviewAsync checks permission, then reads the tenant counter, branch names, terminals and
 * failures without tracking. It joins them in memory through two dictionaries and derives the till
 * totals from the finished rows. ResolveAsync checks permission, loads one tracked failure, edits
 * it and saves.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sync;

/// <summary>Sync monitor overview: per-till rows, recent failures and totals.</summary>
public sealed record SyncOverview(
    IReadOnlyList<TillSyncRow> Tills,
    IReadOnlyList<SyncFailureRow> Failures,
    long TenantVersion,
    int OnlineTills,
    int OfflineTills,
    int PendingTotal,
    int RejectedTotal);

public sealed class SyncMonitorService(IAppDbContext db, ICurrentContext ctx, IClock clock,
    PermissionService perms)
{
    /// <summary>Owner sync monitor: terminals with pending/rejected queues, stale-offline flags, the
    /// tenant sync version and the recent sync-failure queue.</summary>
    public async Task<SyncOverview> OverviewAsync(bool includeResolved = false, CancellationToken ct = default)
    {
        // The permission check runs before any query, so a caller without it reads nothing.
        await perms.RequireAsync(TelsaTia.Domain.Tenancy.Permission.ViewSyncMonitor, ct);

        var version = await db.TenantSyncCounters.AsNoTracking()
            .Where(c => c.TenantId == ctx.TenantId)
            .Select(c => c.Value)
            .FirstOrDefaultAsync(ct);
        var branches = await db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var onlineSince = clock.UtcNow.AddMinutes(-5);
        var terminals = await db.Terminals.AsNoTracking().OrderBy(t => t.Code).ToListAsync(ct);
        var tills = terminals
            .Select(t => new TillSyncRow(t.Id, t.Code, t.Name,
                branches.GetValueOrDefault(t.BranchId, "?"), t.Kind, t.ActivatedAtUtc is not null,
                t.LastSeenAtUtc >= onlineSince, t.LastSeenAtUtc, t.LastPushAtUtc, null,
                t.PendingMessages, t.RejectedMessages, t.SyncCursor, version, t.AppVersion, t.MachineName,
                t.LastSyncError, t.LastSyncErrorAtUtc, t.IsActive))
            .ToList();
        var failuresQuery = db.SyncFailures.AsNoTracking().AsQueryable();
        if (!includeResolved) failuresQuery = failuresQuery.Where(f => !f.IsResolved);
        // Only the newest 200 failures are returned, and resolved ones only when includeResolved
        // is true.
        var failures = await failuresQuery.OrderByDescending(f => f.AtUtc).Take(200).ToListAsync(ct);
        var codes = tills.ToDictionary(t => t.TerminalId, t => t.Code);

        return new SyncOverview(
            tills,
            failures.Select(f => new SyncFailureRow(f.Id, codes.GetValueOrDefault(f.TerminalId, "?"),
                f.Type, f.DocumentNo, f.AggregateId, f.Error, f.AtUtc, f.IsResolved, f.Resolution)).ToList(),
            version,
            tills.Count(t => t.Online && t.Activated),
            tills.Count(t => !t.Online && t.Activated && t.IsActive),
            tills.Sum(t => t.Pending),
            tills.Sum(t => t.Rejected));
    }

    /// <summary>Marks one conflict handled so it no longer demands attention, and records why.</summary>
    public async Task ResolveAsync(Guid id, string note, CancellationToken ct = default)
    {
        await perms.RequireAsync(TelsaTia.Domain.Tenancy.Permission.ViewSyncMonitor, ct);
        // The row is loaded with tracking so SaveChangesAsync writes the edits, and an unknown id
        // throws before anything changes.
        var f = await db.SyncFailures.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Sync failure");
        f.IsResolved = true;
        // A blank or whitespace note is stored as "Handled". Calling again on a resolved failure
        // overwrites its earlier note.
        f.Resolution = string.IsNullOrWhiteSpace(note) ? "Handled" : note.Trim();
        await db.SaveChangesAsync(ct);
    }
}
