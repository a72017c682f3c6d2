/*
 * Turns an exception, or a kind, message and detail, into an error-log row keyed by a fingerprint
 * built from the kind and either a trimmed message (diagnostic source) or the path plus first
 * stack frame. An unresolved row with the same fingerprint is updated in place. Otherwise
 * Error-severity rows are counted over the past hour and new ones are dropped at fifty before a
 * row is added. Off the cloud host, new rows and milestone repeats are queued to the outbox before
 * saving, while critical new rows on the cloud raise an alert after saving. Any exception inside
 * is swallowed and a fresh reference returned.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Notifications;
using TelsaTia.Domain.Support;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Support;

// ── Error reporting — one place that turns any exception into an ErrorLog row. ──
//
// Deliberately self-contained and non-throwing: it is the last line of defence,
// so every step is wrapped — a failure to write the log must never mask (or add
// to) the original fault.

/// <summary>Where an error occurred — used to enrich and deduplicate the record.</summary>
public sealed record ErrorContext(
    ErrorSource Source,
    string? Path = null,
    string? Method = null,
    ErrorSeverity Severity = ErrorSeverity.Caution,
    string? MachineName = null,
    string? TerminalCode = null,
    string? BranchName = null);

/// <summary>Writes error records. Safe to call from any scope — resolve it and call <see cref="RecordAsync"/>.</summary>
public sealed class ErrorReporter(
    IAppDbContext db, ICurrentContext ctx, IClock clock, PosHostOptions host,
    IOutbox outbox, CriticalAlertService alerts)
{
    /// <summary>Raw detail is capped so a runaway exception can't bloat the table.</summary>
    public const int MaxDetail = 7500;

    /// <summary>
    /// The kind is the short type name, and the detail is the cause chain from Describe, so the
    /// fingerprint uses the first "at " line in that chain.
    /// </summary>
    public async Task<string> RecordAsync(
        Exception ex, ErrorContext context, CancellationToken ct = default)
        => await RecordAsync(ex.GetType().Name, ex.Message, Describe(ex), context, ct);

    public async Task<string> RecordAsync(
        string kind, string message, string? detail, ErrorContext context, CancellationToken ct = default)
    {
        try
        {
            var now = clock.UtcNow;
            // Diagnostic faults ignore the path and fingerprint only the first 120 characters of
            // the message, so messages that differ only after that merge into one row.
            var fingerprint = context.Source == ErrorSource.Diagnostic
                ? ErrorLog.FingerprintOf(kind, null, Trim(message, 120))
                : ErrorLog.FingerprintOf(kind, context.Path, FirstFrame(detail));

            // ── A recurring fault bumps one open row instead of flooding the table. ──
            var existing = await db.ErrorLogs
                .FirstOrDefaultAsync(e => e.Fingerprint == fingerprint && !e.IsResolved, ct);
            // A repeat returns the existing row's reference, so callers see the same reference for
            // the same open fault.
            if (existing is not null)
            {
                // The count is raised before the milestone check, so the tenth occurrence, not the
                // eleventh, is the one queued.
                existing.Occurrences++;
                existing.LastSeenAtUtc = now;
                // Trim returns null only for a null message, which keeps the old text; the detail,
                // by contrast, is always replaced with the latest, even by null.
                existing.Message = Trim(message, 1000) ?? existing.Message;
                existing.Detail = Trim(detail, MaxDetail);

                // Only milestones travel to the cloud: "it happened N times" is what
                // HQ needs, and shipping every single occurrence would just recreate
                // the flood over the link.
                if (!host.IsCloud && IsMilestone(existing.Occurrences))
                    outbox.Enqueue("error.logged", existing.Id, existing);

                await db.SaveChangesAsync(ct);
                return existing.Reference;
            }

            // ── Throttle: a minor error spree is capped per hour. ──
            // Caution/critical rows are exempt — the safety net must never be muted.
            if (context.Severity == ErrorSeverity.Error)
            {
                // Repeats never reach this point because the dedup branch returned first, so only
                // new Error rows from the past hour count, across every fingerprint.
                var hourAgo = now.AddHours(-1);
                var recent = await db.ErrorLogs.CountAsync(
                    e => e.Severity == ErrorSeverity.Error && e.OccurredAtUtc >= hourAgo, ct);
                // With fifty such rows already in the window, the fifty-first new one is not
                // stored and gets a reference that matches no row.
                if (recent >= 50) return ErrorLog.NewReference();
            }

            // Every text field is cut to a column-sized length. A Web source on a non-cloud host
            // is recorded as Desktop, and a missing machine name falls back to this process's
            // host.
            var row = new ErrorLog
            {
                TenantId = ctx.TenantId,
                Severity = context.Severity,
                Source = context.Source == ErrorSource.Web && !host.IsCloud
                    ? ErrorSource.Desktop : context.Source,
                Kind = Trim(kind, 200) ?? "Error",
                Message = Trim(message, 1000) ?? "",
                Detail = Trim(detail, MaxDetail),
                Path = Trim(context.Path, 400),
                Method = Trim(context.Method, 10),
                UserId = ctx.UserId,
                UserName = Trim(ctx.UserName, 120),
                BranchName = Trim(context.BranchName, 120),
                TerminalCode = Trim(context.TerminalCode, 20),
                MachineName = Trim(context.MachineName ?? Environment.MachineName, 80),
                AppVersion = Trim(host.AppVersion, 20),
                OccurredAtUtc = now,
                LastSeenAtUtc = now,
                Fingerprint = fingerprint,
            };
            db.ErrorLogs.Add(row);

            // Desktop rows ride the outbox up to HQ.
            if (!host.IsCloud) outbox.Enqueue("error.logged", row.Id, row);

            await db.SaveChangesAsync(ct);

            // A critical fault on the cloud raises an alert.
            if (host.IsCloud && row.Severity == ErrorSeverity.Critical)
                await alerts.RaiseAsync(
                    $"Critical fault: {row.Kind}",
                    $"{row.Message}\nReference: {row.Reference}\nTenant: {ctx.TenantId}\nPath: {row.Path}", ct);

            return row.Reference;
        }
        catch
        {
            // Logging must never take the caller down with it.
            return ErrorLog.NewReference();
        }
    }

    /// <summary>The exception together with its chain of inner causes.</summary>
    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        // At most five exceptions are taken, outermost first, each with its full type name,
        // message and stack trace.
        for (Exception? e = ex; e is not null && parts.Count < 5; e = e.InnerException)
            parts.Add($"{e.GetType().FullName}: {e.Message}\n{e.StackTrace}");
        // The joined chain is capped at MaxDetail, so deep stack traces lose their tail rather
        // than their first frames.
        return Trim(string.Join("\n--- caused by ---\n", parts), MaxDetail) ?? ex.Message;
    }

    /// <summary>The first frame of a stack trace — the stable part to fingerprint on.</summary>
    private static string? FirstFrame(string? detail)
        => detail?.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("at ", StringComparison.Ordinal))?.Trim();

    /// <summary>Powers of ten (10, 100, 1000…) — when a noise error crosses one, it gets surfaced.</summary>
    private static bool IsMilestone(int occurrences)
    {
        // Only exact counts of 10, 100 and so on up to 1,000,000 match, so counts past a million
        // are never milestones.
        for (var m = 10; m <= 1_000_000; m *= 10)
            if (occurrences == m) return true;
        return false;
    }

    /// <summary>
    /// Cuts to the first max UTF-16 characters and passes null through unchanged.
    /// </summary>
    private static string? Trim(string? value, int max)
        => value is null ? null : value.Length <= max ? value : value[..max];
}

/// <summary>The shape the error list page consumes.</summary>
public sealed record ErrorRow(
    Guid Id, string Reference, ErrorSeverity Severity, ErrorSource Source,
    string Kind, string Message, string? Path, string? UserName,
    string? TerminalCode, string? MachineName, string? AppVersion,
    DateTime OccurredAtUtc, DateTime LastSeenAtUtc, int Occurrences,
    bool IsResolved, string TenantName);
