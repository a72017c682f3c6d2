/*
 * Reads and resolves stored fault rows, either for the current tenant or, through the Platform
 * methods, across every tenant. It also builds a system health snapshot and renders that snapshot
 * as a plain-text support report. The tenant methods rely on the context's default query filters.
 * The Platform methods call IgnoreQueryFilters and label each row with a tenant name looked up in
 * a dictionary. SupportReportAsync calls StatusAsync first and then FindAsync for an optional
 * reference, so the report shows the same counts as the status screen. PruneAsync deletes in the
 * database without loading rows.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Support;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Support;

/// <summary>
/// Support Centre: fault register, system status, and the support report.
/// Status and the report are open; listing and resolving faults needs the
/// Update business setting permission.
/// </summary>
public sealed class SupportService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    /// <summary>
    /// Supplies the app version and the cloud-or-till flag, which also decides the database
    /// provider name in the status.
    /// </summary>
    private readonly PosHostOptions _host;
    private readonly PermissionService _perms;
    private readonly LicenseService _license;
    private readonly TenantSettingsProvider _settings;

    public SupportService(
        IAppDbContext db, ICurrentContext ctx, IClock clock, PosHostOptions host,
        PermissionService perms, LicenseService license, TenantSettingsProvider settings)
    {
        _db = db; _ctx = ctx; _clock = clock; _host = host;
        _perms = perms; _license = license; _settings = settings;
    }

    public async Task<IReadOnlyList<ErrorRow>> ListAsync(
        bool includeResolved = false, int take = 200, CancellationToken ct = default)
    {
        // The permission check runs before any query, so a caller without it reads nothing.
        await _perms.RequireAsync(Permission.SettingsUpdate, ct);

        var q = _db.ErrorLogs.AsNoTracking().AsQueryable();
        if (!includeResolved) q = q.Where(e => !e.IsResolved);

        // Newest activity comes first, and the requested size is clamped: take 0 becomes 1 and
        // take 1000 becomes 500.
        var rows = await q.OrderByDescending(e => e.LastSeenAtUtc).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
        // No tenant name is attached here, since every row belongs to the caller's own tenant.
        return rows.Select(e => Row(e, null)).ToList();
    }

    public async Task<ErrorLog?> FindAsync(string reference, CancellationToken ct = default)
    {
        // Null becomes empty and " ab12 " becomes "AB12", so the match ignores case and
        // surrounding spaces as long as references are stored in upper case.
        reference = (reference ?? "").Trim().ToUpperInvariant();
        return await _db.ErrorLogs.AsNoTracking().FirstOrDefaultAsync(e => e.Reference == reference, ct);
    }

    public async Task ResolveAsync(Guid id, string? note, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.SettingsUpdate, ct);
        // The entity is tracked (no AsNoTracking), so the edits below are written by
        // SaveChangesAsync.
        var row = await _db.ErrorLogs.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Error");
        row.IsResolved = true;
        // A null note stays null; resolving an already resolved row overwrites both the note and
        // the time.
        row.ResolvedNote = note?.Trim();
        row.ResolvedAtUtc = _clock.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    // Platform support desk — reads faults across all tenants.
    public async Task<IReadOnlyList<ErrorRow>> PlatformListAsync(
        bool includeResolved = false, int take = 300, CancellationToken ct = default)
    {
        // Dropping the query filters exposes rows from every tenant, and this view allows up to
        // 1000 rows.
        var q = _db.ErrorLogs.IgnoreQueryFilters().AsNoTracking().AsQueryable();
        if (!includeResolved) q = q.Where(e => !e.IsResolved);
        var rows = await q.OrderByDescending(e => e.LastSeenAtUtc).Take(Math.Clamp(take, 1, 1000)).ToListAsync(ct);

        // All tenant names are loaded in one query; a row whose tenant is not in the dictionary
        // gets a null name.
        var names = await _db.Tenants.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        return rows.Select(e => Row(e, names.GetValueOrDefault(e.TenantId))).ToList();
    }

    public async Task PlatformResolveAsync(Guid id, string? note, CancellationToken ct = default)
    {
        var row = await _db.ErrorLogs.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Error");
        row.IsResolved = true;
        row.ResolvedNote = note?.Trim();
        row.ResolvedAtUtc = _clock.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Remove resolved faults past the retention period and warnings older than a week (safe to run daily).</summary>
    public async Task<int> PruneAsync(int keepDays = 90, CancellationToken ct = default)
    {
        // Retention never falls below a week: keepDays 3 gives a cutoff 7 days back, while
        // keepDays 90 gives 90 days back.
        var cutoff = _clock.UtcNow.AddDays(-Math.Max(7, keepDays));
        var warningCutoff = _clock.UtcNow.AddDays(-7);   // routine warnings do not earn storage past a week
        // Warnings older than a week are removed whether resolved or not; ExecuteDeleteAsync runs
        // one DELETE, skips the change tracker and returns the deleted count.
        return await _db.ErrorLogs
            .Where(e => (e.LastSeenAtUtc < cutoff && e.IsResolved)
                     || (e.Severity == ErrorSeverity.Warning && e.LastSeenAtUtc < warningCutoff))
            .ExecuteDeleteAsync(ct);
    }

    // ------------------------------------------------------- system status

    public async Task<SystemStatus> StatusAsync(CancellationToken ct = default)
    {
        var now = _clock.UtcNow;

        // A cheap query proves the database is reachable.
        var dbOk = true; string? dbError = null;
        // A failure here is caught and recorded, so the status can report the database as
        // unreachable.
        try { _ = await _db.Tenants.AsNoTracking().Select(t => t.Id).FirstOrDefaultAsync(ct); }
        catch (Exception ex) { dbOk = false; dbError = ex.Message; }

        // Only active terminals that have been activated are counted; their last-seen time may be
        // null.
        var tillsLastSeen = await _db.Terminals.AsNoTracking()
            .Where(t => t.IsActive && t.ActivatedAtUtc != null).Select(t => t.LastSeenAtUtc).ToListAsync(ct);
        var pending = await _db.OutboxMessages.CountAsync(m => m.Status == OutboxStatus.Pending, ct);
        // Gives null when no terminal has ever pushed, which the report prints as "never".
        var lastSync = await _db.Terminals.AsNoTracking().MaxAsync(t => t.LastPushAtUtc, ct);

        string? licence = null;
        // Any licence lookup failure is swallowed, leaving the summary null, which the report
        // shows as "none".
        try
        {
            var l = await _license.CurrentAsync(ct);
            if (l is not null)
                licence = $"{l.PackageName} ({l.Status})"
                        + (l.EndsAtUtc is { } to ? $", ends {to:dd MMM yyyy}" : "");
        }
        catch { }

        // The 24-hour count is a subset of the 7-day count, because both use the same unresolved
        // filter.
        var errors24 = await _db.ErrorLogs.CountAsync(e => !e.IsResolved && e.LastSeenAtUtc >= now.AddDays(-1), ct);
        var errors7  = await _db.ErrorLogs.CountAsync(e => !e.IsResolved && e.LastSeenAtUtc >= now.AddDays(-7), ct);

        return new SystemStatus(
            AppVersion: _host.AppVersion,
            Host: _host.IsCloud ? "Cloud" : "Till",
            NowUtc: now,
            DatabaseProvider: DbProviderName(),
            DatabaseOk: dbOk,
            DatabaseError: dbError,
            TillsTotal: tillsLastSeen.Count,
            TillsOnline: tillsLastSeen.Count(s => s is { } seen && (now - seen).TotalMinutes <= 15),
            PendingOutbox: pending,
            LastSyncAtUtc: lastSync,
            OpenErrors24h: errors24,
            OpenErrors7d: errors7,
            LicenseSummary: licence);
    }

    // ------------------------------------------------------- support report

    /// <summary>One paste-able block of state an assister needs before reading any fault.</summary>
    public async Task<string> SupportReportAsync(string? reference = null, CancellationToken ct = default)
    {
        // The status is built first so the header and the fault sections describe the same moment.
        var s = await StatusAsync(ct);
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("TelsaTia support report");
        sb.AppendLine("=======================");
        sb.AppendLine($"Generated : {s.NowUtc:yyyy-MM-dd HH:mm} UTC");
        var tenant = await _settings.GetAsync(ct);
        sb.AppendLine($"Company   : {tenant.Name} ({tenant.Pack})");
        sb.AppendLine($"Account   : {_ctx.TenantId}");
        sb.AppendLine($"Licence   : {s.LicenseSummary ?? "none"}");
        sb.AppendLine($"Side      : {s.Host}  version {s.AppVersion}");
        sb.AppendLine($"Database  : {s.DatabaseProvider} - {(s.DatabaseOk ? "reachable" : "NOT REACHABLE")}");
        sb.AppendLine($"Tills     : {s.TillsOnline} of {s.TillsTotal} seen in the last 15 minutes");
        sb.AppendLine($"Queued    : {s.PendingOutbox} message(s) waiting to sync");
        sb.AppendLine($"Last push : {(s.LastSyncAtUtc is { } last ? last.ToString("yyyy-MM-dd HH:mm") + " UTC" : "never")}");
        sb.AppendLine($"Faults    : {s.OpenErrors24h} in 24h, {s.OpenErrors7d} in 7 days (unresolved)");
        sb.AppendLine();

        // A blank reference, or one that matches no row, adds no fault section.
        if (!string.IsNullOrWhiteSpace(reference))
        {
            var e = await FindAsync(reference, ct);
            if (e is not null)
            {
                sb.AppendLine($"Reported fault {e.Reference}");
                sb.AppendLine($"  When   : {e.OccurredAtUtc:yyyy-MM-dd HH:mm} UTC (seen {e.Occurrences}x, last {e.LastSeenAtUtc:HH:mm})");
                sb.AppendLine($"  Where  : {e.Source} {e.Path} {e.TerminalCode} {e.MachineName}");
                sb.AppendLine($"  What   : {e.Kind}: {e.Message}");
                // Only the first six lines of the stored detail are shown, joined onto a single
                // line.
                sb.AppendLine($"  Detail : {FirstLines(e.Detail, 6)}");
                sb.AppendLine();
            }
        }

        // Up to ten unresolved faults, newest first, in the same order as ListAsync.
        var recent = await _db.ErrorLogs.AsNoTracking().Where(e => !e.IsResolved)
            .OrderByDescending(e => e.LastSeenAtUtc).Take(10).ToListAsync(ct);
        if (recent.Count > 0)
        {
            sb.AppendLine("Recent unresolved faults");
            foreach (var e in recent)
                sb.AppendLine($"  {e.Reference}  {e.LastSeenAtUtc:MM-dd HH:mm}  x{e.Occurrences,-4} {e.Kind}: {Short(e.Message)}");
        }

        return sb.ToString();
    }

    private string DbProviderName() => _host.IsCloud ? "cloud database" : "local SQLite";

    /// <summary>
    /// A 100-character message becomes its first 90 characters followed by "...".
    /// </summary>
    private static string Short(string value) => value.Length <= 90 ? value : value[..90] + "...";

    private static string FirstLines(string? detail, int lines)
    {
        if (detail is null) return "";
        // Splitting on '\n' and trimming each line also removes the '\r' of CRLF endings.
        return string.Join(" | ", detail.Split('\n').Take(lines).Select(l => l.Trim()));
    }

    /// <summary>
    /// Copies the entity into the list row; tenantName is null for tenant views and looked up for
    /// platform views.
    /// </summary>
    private static ErrorRow Row(ErrorLog e, string? tenantName) => new(
        e.Id, e.Reference, e.Severity, e.Source, e.Kind, e.Message, e.Path,
        e.UserName, e.TerminalCode, e.MachineName, e.AppVersion,
        e.OccurredAtUtc, e.LastSeenAtUtc, e.Occurrences, e.IsResolved, tenantName);
}
