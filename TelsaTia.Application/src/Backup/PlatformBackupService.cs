/*
 * Keeps the host's backup settings as JSON in a single PlatformSettings row under Key and runs the
 * backup of the shared database. Reads deserialize a detached copy, and StoreAsync writes that
 * copy back into the tracked row, adding the row if it is absent. Both run paths stamp and save
 * the attempt before the backup and save the result after it. A failure raises a critical alert.
 */
namespace TelsaTia.Application.Backup;

using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Notifications;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The HOST backup settings (SaaS mode): one place for the whole platform, and they back up
/// the one shared database.
/// </summary>
public sealed class PlatformBackupService(
    IAppDbContext db, BackupRunner runner, IClock clock, CriticalAlertService alerts)
{
    public const string Key = "backup";
    public const string Prefix = "telsatia";

    /// <summary>
    /// The Web defaults use camelCase names and match property names without regard to case when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<BackupSettings> GetAsync(CancellationToken ct = default)
    {
        // An absent row or a JSON "null" gives default settings, which are disabled and so never
        // due.
        var row = await db.PlatformSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == Key, ct);
        return row != null
            ? JsonSerializer.Deserialize<BackupSettings>(row.Value, Json) ?? new BackupSettings()
            : new BackupSettings();
    }

    /// <summary>
    /// Upserts the row; UpdatedAtUtc comes from the clock.
    /// </summary>
    private async Task StoreAsync(BackupSettings s, CancellationToken ct)
    {
        var row = await db.PlatformSettings.FirstOrDefaultAsync(x => x.Key == Key, ct);
        if (row == null)
        {
            row = new PlatformSetting { Key = Key };
            db.PlatformSettings.Add(row);
        }
        row.Value = JsonSerializer.Serialize(s, Json);
        row.UpdatedAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    public async Task SaveAsync(bool enabled, string time, string folder, string? copyTo, int keep,
        CancellationToken ct = default)
    {
        var s = await GetAsync(ct);
        // A validation failure throws before StoreAsync, so nothing is saved.
        BackupRunner.Apply(s, enabled, time, folder, copyTo, keep);
        await StoreAsync(s, ct);
    }

    /// <summary>Runs the platform backup when its schedule says it is time.</summary>
    public async Task<BackupRunInfo?> RunIfDueAsync(CancellationToken ct = default)
    {
        var s = await GetAsync(ct);
        // IsDue turns UTC into business local time with this offset.
        if (!BackupSchedule.IsDue(s, clock.UtcNow, ReportService.LocalOffset)) return null;
        return await RunAsync(s, "schedule", ct);
    }

    public async Task<BackupRunInfo> RunNowAsync(CancellationToken ct = default)
    {
        var s = await GetAsync(ct);
        // A manual run skips IsDue, so it runs even when the schedule is disabled; RunAsync still
        // rejects a missing or invalid folder.
        return await RunAsync(s, "manual", ct);
    }

    private async Task<BackupRunInfo> RunAsync(BackupSettings s, string trigger, CancellationToken ct)
    {
        s.LastAttemptUtc = clock.UtcNow; // stamped BEFORE the backup, so a failed run is retried (see BackupSchedule.IsDue)
        // Saving here keeps the attempt stamp even if the run is cancelled or the process stops
        // during the backup.
        await StoreAsync(s, ct);
        // The runner stamps LastAttemptUtc again with this fresh clock reading.
        var info = await runner.RunAsync(s, Prefix, trigger, clock.UtcNow, ct);
        // Persists the outcome, the message and the trimmed history.
        await StoreAsync(s, ct);

        // The alert only fires on failure; its "30 minutes" matches BackupSchedule.RetryAfter.
        if (!info.Ok)
            await alerts.RaiseAsync("Database backup FAILED",
                info.Message + "\nThe schedule retries every 30 minutes; fix the folder or disk and it will recover on its own.", ct);
        return info;
    }
}
