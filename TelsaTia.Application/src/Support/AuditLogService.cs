/*
 * Records audit entries and serves the audit history, the retention setting and purges to staff.
 * LogAsync stamps each entry with the current context's user, branch name, terminal code and clock
 * time, and saves it. On a store host it also enqueues the entry for the cloud. ListAsync and
 * ActionsAsync require the view permission, and SetRetentionAsync and PurgeRangeAsync require the
 * manage permission. PurgeExpiredAsync reads the retention setting and checks no permission
 * itself. Retention changes and purges then call LogAsync, so each leaves its own entry after the
 * change is saved or the delete has run.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Support;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace TelsaTia.Application.Support;

/// <summary>
/// A scoped audit query. Every field is optional; nulls mean "no filter". Dates are UTC.
/// </summary>
public sealed record AuditQuery(
    DateTime? From = null, DateTime? To = null, Guid? UserId = null,
    string? Action = null, string? EntityType = null, Guid? EntityId = null, string? Search = null);

public sealed class AuditLogService(IAppDbContext db, ICurrentContext ctx, IClock clock, PosHostOptions host, PermissionService perms,
    TenantSettingsProvider settings, IOutbox outbox, ILogger<AuditLogService> log)
{
    /// <summary>
    /// Writes one audit entry. It is best-effort: a failure to log never fails the business operation
    /// that triggered it - it is swallowed and recorded in the ordinary error log instead.
    /// </summary>
    public async Task LogAsync(string action, string? entityType, Guid? entityId, string summary, CancellationToken ct = default)
    {
        // The try covers the lookups as well as the save, so a failed branch or terminal lookup, a
        // failed save or a cancellation is also caught and only logged.
        try
        {
            // The branch name and terminal code are copied into the entry as text. A branch or
            // terminal that is not found gives null rather than an error.
            string? branchName = ctx.BranchId is { } bid
                ? await db.Branches.AsNoTracking().Where(b => b.Id == bid).Select(b => b.Name).FirstOrDefaultAsync(ct) : null;
            string? terminalCode = ctx.TerminalId is { } tid
                ? await db.Terminals.AsNoTracking().Where(t => t.Id == tid).Select(t => t.Code).FirstOrDefaultAsync(ct) : null;

            // Trim cuts each text to a fixed length. For example, a 150-character user name keeps
            // its first 120 characters. Action and Summary become an empty string when null.
            var entry = new AuditLogEntry
            {
                TenantId = ctx.TenantId,
                OccurredAtUtc = clock.UtcNow,
                UserId = ctx.UserId,
                UserName = Trim(ctx.UserName, 120),
                BranchName = Trim(branchName, 120),
                TerminalCode = Trim(terminalCode, 20),
                Source = host.IsCloud ? AuditSource.Cloud : AuditSource.Store,
                Action = Trim(action, 60) ?? "",
                EntityType = Trim(entityType, 60),
                EntityId = entityId,
                Summary = Trim(summary, 1000) ?? "",
            };
            db.AuditLogEntries.Add(entry);

            // Ship store-side entries to the cloud so a consolidated view exists.
            if (!host.IsCloud) outbox.Enqueue("audit.logged", entry.Id, entry);

            // This save writes the new entry. It also writes any other pending changes tracked by
            // the same context.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // The action logged here is the caller's untrimmed value.
            log.LogError(ex, "Could not write an audit log entry for {Action}", action);
        }
    }

    /// <summary>The visible audit trail, newest first, filtered and capped to <paramref name="take"/> rows.</summary>
    public async Task<IReadOnlyList<AuditRow>> ListAsync(AuditQuery q, int take = 200, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ViewAuditLog, ct);

        var query = db.AuditLogEntries.AsNoTracking().AsQueryable();
        // From is inclusive and To is exclusive. Passing the starts of two consecutive days
        // therefore selects exactly the first day.
        if (q.From is { } from) query = query.Where(a => a.OccurredAtUtc >= from);
        if (q.To is { } to) query = query.Where(a => a.OccurredAtUtc < to);
        if (q.UserId is { } user) query = query.Where(a => a.UserId == user);
        if (!string.IsNullOrWhiteSpace(q.Action)) query = query.Where(a => a.Action == q.Action);
        if (!string.IsNullOrWhiteSpace(q.EntityType)) query = query.Where(a => a.EntityType == q.EntityType);
        if (q.EntityId is { } eid) query = query.Where(a => a.EntityId == eid);
        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            var s = q.Search.Trim();
            // The search text has its surrounding spaces trimmed and matches either the summary or
            // a non-null user name.
            query = query.Where(a => a.Summary.Contains(s) || (a.UserName != null && a.UserName.Contains(s)));
        }

        // Sorting happens before Take, so the cap keeps the newest rows. Take is clamped: 0
        // becomes 1 and 5000 becomes 2000.
        return await query.OrderByDescending(a => a.OccurredAtUtc).Take(Math.Clamp(take, 1, 2000))
            .Select(a => new AuditRow(a.OccurredAtUtc, a.UserName, a.BranchName, a.TerminalCode, a.Source, a.Action, a.EntityType, a.EntityId, a.Summary))
            .ToListAsync(ct);
    }

    /// <summary>The distinct action names recorded for this tenant, to feed the action filter dropdown.</summary>
    public async Task<IReadOnlyList<string>> ActionsAsync(CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ViewAuditLog, ct);
        // Duplicate action names are removed in the query, and the names are sorted
        // alphabetically.
        return await db.AuditLogEntries.AsNoTracking().Select(a => a.Action).Distinct().OrderBy(a => a).ToListAsync(ct);
    }

    /// <summary>How long the current tenant keeps audit entries (null = forever).</summary>
    public async Task<int?> RetentionDaysAsync(CancellationToken ct = default) => (await settings.GetAsync(ct)).AuditRetentionDays;

    /// <summary>Sets, or clears with null, how many days of audit history to keep.</summary>
    public async Task SetRetentionAsync(int? days, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ManageAuditLog, ct);
        // Zero or negative days are stored as null. SetRetentionAsync(0) therefore means keep
        // forever, which PurgeExpiredAsync treats as nothing to purge.
        if (days is { } d && d < 1) days = null;
        // Throws NotFoundException when no tenant row matches ctx.TenantId.
        var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == ctx.TenantId, ct) ?? throw new NotFoundException("Tenant");
        t.AuditRetentionDays = days;
        await db.SaveChangesAsync(ct);
        // The entry is logged after the save, so a failed audit write cannot undo the retention
        // change.
        await LogAsync("Audit.SetRetention", null, null, days is { } v ? $"Audit log retention set to {v} day(s)." : "Audit log retention set to keep forever.", ct);
    }

    /// <summary>
    /// Manually clears the audit log over a date range ("from" is inclusive, "to" is exclusive).
    /// </summary>
    public async Task<int> PurgeRangeAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ManageAuditLog, ct);
        if (to <= from) throw new AppException("The end of the range must be after the start.", 400);

        // ExecuteDeleteAsync runs one database delete without loading or tracking the entries. No
        // SaveChangesAsync is needed, and the count comes straight from the database.
        int removed = await db.AuditLogEntries
            .Where(a => a.OccurredAtUtc >= from && a.OccurredAtUtc < to)
            .ExecuteDeleteAsync(ct);

        // The purge entry is written after the delete, so the delete cannot remove it. Unlike
        // PurgeExpiredAsync, this logs even when 0 entries were removed.
        await LogAsync("Audit.Purge", null, null, $"Manually cleared {removed} audit entry(ies) from {from:yyyy-MM-dd} to {to:yyyy-MM-dd}.", ct);
        return removed;
    }

    /// <summary>
    /// Deletes this store's audit entries older than the configured retention. A null or non-positive
    /// retention keeps everything - and then there is literally nothing to purge, so the delete is not run.
    /// Returns how many entries were removed.
    /// </summary>
    public async Task<int> PurgeExpiredAsync(CancellationToken ct = default)
    {
        if (await RetentionDaysAsync(ct) is not { } days || days < 1) return 0;

        // With 30 days, the cutoff is the current time minus 30 days. An entry 31 days old is
        // deleted, and one 29 days old is kept.
        var cutoff = clock.UtcNow.AddDays(-days);
        int removed = await db.AuditLogEntries.Where(a => a.OccurredAtUtc < cutoff).ExecuteDeleteAsync(ct);

        // Record the purge itself so there is a trace that entries were removed and by whom.
        if (removed > 0)
            await LogAsync("Audit.Purge", null, null, $"Housekeeping automatically cleared {removed} audit entry(ies) older than {days} day(s).", ct);
        return removed;
    }

    /// <summary>
    /// Returns the string unchanged when it is null or within max, otherwise its first max
    /// characters. For example, "abcdef" with max 3 gives "abc".
    /// </summary>
    private static string? Trim(string? s, int max) => s is null || s.Length <= max ? s : s[..max];
}
