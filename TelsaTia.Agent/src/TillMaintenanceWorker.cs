/*
 * Housekeeping for the till's SQLite database. A loop starts five minutes after startup and wakes
 * every 20 minutes. When the till is activated and 24 hours have passed since the last trim, it
 * resolves MaintenanceService and the DbContext in a new scope. It trims rows, then checkpoints
 * the WAL file. It then runs VACUUM and ANALYZE only when no shift is open and seven days have
 * passed since the last compaction. Both timestamps live only in memory, so after a restart the
 * first pass trims and, if no shift is open, compacts too. Errors in a run are logged and
 * reported, not rethrown.
 */
using TelsaTia.Application.Backup;
using TelsaTia.Application.Common;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Sales;
using TelsaTia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Agent;

/// <summary>
/// The till's own housekeeping. Old rows that have no reason to stay on the till are trimmed
/// by the maintenance service. Trimming frees pages for reuse, but the file on disk does not
/// shrink on its own.
///
/// VACUUM frees that file space. It only runs with no shift open, uses extra disk while it works
/// and takes the till briefly offline, so it goes after a daily trim and waits a week from the
/// last time it ran.
///
/// First run is five minutes after start, so a freshly started till sheds old rows on day one.
/// </summary>
public sealed class TillMaintenanceWorker(IServiceProvider sp, AgentConfigStore store,
    ILogger<TillMaintenanceWorker> log) : BackgroundService
{
    // How often the worker wakes to check whether a trim is due; a till that was asleep at the
    // usual time catches up soon after waking.
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan TrimEvery = TimeSpan.FromHours(24);
    private static readonly TimeSpan CompactEvery = TimeSpan.FromDays(7);

    /// <summary>
    /// MinValue makes UtcNow minus it far exceed 24 hours, so the first check after the start delay
    /// always trims.
    /// </summary>
    private DateTime _lastTrim = DateTime.MinValue;
    private DateTime _lastCompact = DateTime.MinValue;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // The DB and admin pair are created after the app comes up; give them a few minutes so the
        // first morning start is not loaded with delete scans and VACUUM.
        try { await Task.Delay(TimeSpan.FromMinutes(5), stop); } catch (OperationCanceledException) { return; }

        while (!stop.IsCancellationRequested)
        {
            try
            {
                // For example, a trim at 03:10 that fails is next tried around 03:10 the following
                // day. The 20-minute checks in between only compare the stamp.
                if (store.Current.IsActivated && DateTime.UtcNow - _lastTrim >= TrimEvery)
                {
                    _lastTrim = DateTime.UtcNow; // stamp first so a failure does not turn into retries all day
                    await RunAsync(stop);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogError(ex, "Till housekeeping failed"); }

            try { await Task.Delay(CheckEvery, stop); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Scoped services are resolved per run; this worker itself lives for the whole app.
        using var scope = sp.CreateScope();
        var maintenance = scope.ServiceProvider.GetRequiredService<MaintenanceService>();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        try
        {
            var result = await maintenance.RunAsync(ct);
            if (result.DidAnything) log.LogInformation("Till housekeeping: {Summary}", result.Summary());

            // Have the -wal file land back in the main file while nothing is writing. Still done
            // at low traffic rather than on every close.
            await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);", ct);

            // Never VACUUM a live business day: it writes a full excess copy of the database
            // and leaves the device slow for a while.
            var shiftOpen = await db.Shifts.AnyAsync(s => s.Status == ShiftStatus.Open, ct);
            // An open shift skips compaction without stamping it, so it is tried again at the next
            // daily trim. A run that starts VACUUM stamps first, so even a failed VACUUM waits
            // seven more days.
            if (!shiftOpen && DateTime.UtcNow - _lastCompact >= CompactEvery)
            {
                _lastCompact = DateTime.UtcNow;
                await db.Database.ExecuteSqlRawAsync("VACUUM;", ct);
                // Refreshes SQLite's query planner statistics after VACUUM has rewritten the file.
                await db.Database.ExecuteSqlRawAsync("ANALYZE;", ct);
                log.LogInformation("Till database compacted.");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The report goes through a fresh scope rather than the run's scope, which the failure
            // came from.
            log.LogError(ex, "Till housekeeping failed");
            // Show it in the admin console instead of only this background worker's logger.
            using var reporting = sp.CreateScope();
            var reporter = reporting.ServiceProvider.GetService<ErrorReporter>();
            if (reporter != null)
                await reporter.RecordAsync(ex, new ErrorContext(TelsaTia.Domain.Support.ErrorSource.Agent,
                    "till-housekeeping"), ct);
        }
    }
}
