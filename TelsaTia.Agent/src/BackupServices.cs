/*
 * Runs till backups one at a time and records each outcome in the till config. TillBackupService
 * copies the live backup settings, runs BackupRunner on the copy in a fresh DI scope, then writes
 * only the outcome fields back through the store. Failed runs are logged and also passed to
 * ErrorReporter when one is registered. TillBackupWorker waits two minutes after start, then
 * checks every minute whether the till is activated and a backup is due, and runs one if so. Save
 * writes only the schedule fields, so it never touches the outcome fields.
 */
using System.Text.Json;
using TelsaTia.Application.Backup;
using TelsaTia.Application.Support;

namespace TelsaTia.Agent;

/// <summary>
/// Runs the till database backup on demand or on schedule, serialised so two runs never collide,
/// and records the outcome of each attempt in the till config.
/// </summary>
public sealed class TillBackupService(IServiceProvider sp, AgentConfigStore store, ILogger<TillBackupService> log)
{
    /// <summary>
    /// Passed to BackupRunner as its prefix argument on every run.
    /// </summary>
    public const string Prefix = "pos-till";
    /// <summary>
    /// A single slot, so a manual run and a scheduled run queue one behind the other rather than
    /// one being skipped.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// Read at each call, so a daylight-saving change takes effect at the next due check without a
    /// restart.
    /// </summary>
    public static TimeSpan LocalOffset => TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

    public async Task<BackupRunInfo> RunAsync(string trigger, CancellationToken ct)
    {
        // Acquired before the try, so a wait cancelled by ct throws without releasing a slot it
        // never took.
        await _one.WaitAsync(ct);
        try
        {
            // Work on a copy of the settings. BackupRunner stamps the run's outcome on them, and
            // the live config must only change through the store.
            var json = JsonSerializer.Serialize(store.Current.Backup, Json);
            var settings = JsonSerializer.Deserialize<BackupSettings>(json, Json)!;

            using var scope = sp.CreateScope();
            var info = await scope.ServiceProvider.GetRequiredService<BackupRunner>()
                .RunAsync(settings, Prefix, trigger, DateTime.UtcNow, ct);

            // Publish only the run's outcome fields back to the live config.
            store.Update(c =>
            {
                // Save does not take the semaphore, so schedule fields it changes during a run
                // survive, because this copies only outcome fields.
                c.Backup.LastAttemptUtc = settings.LastAttemptUtc;
                c.Backup.LastSuccessUtc = settings.LastSuccessUtc;
                c.Backup.LastOk = settings.LastOk;
                c.Backup.LastMessage = settings.LastMessage;
                c.Backup.History = settings.History;
            });

            if (info.Ok) log.LogInformation("Till backup: {Message}", info.Message);
            else
            {
                log.LogError("Till backup failed: {Message}", info.Message);
                // GetService returns null when ErrorReporter is not registered, so reporting is
                // optional. The run gives only a message, which is wrapped in an exception for it.
                var reporter = scope.ServiceProvider.GetService<ErrorReporter>();
                if (reporter != null)
                    await reporter.RecordAsync(new InvalidOperationException(info.Message),
                        new ErrorContext(TelsaTia.Domain.Support.ErrorSource.Agent, "till-backup"), ct);
            }
            return info;
        }
        finally { _one.Release(); }
    }

    /// <summary>Schedule/folder/retention from the console, validated and written back.</summary>
    public void Save(bool enabled, string time, string folder, string copyTo, int keep)
    {
        // A blank settings object, so only what Apply sets on it reaches the live config.
        var probe = new BackupSettings();
        BackupRunner.Apply(probe, enabled, time, folder, copyTo, keep);
        store.Update(c =>
        {
            c.Backup.Enabled = probe.Enabled;
            c.Backup.TimeOfDay = probe.TimeOfDay;
            c.Backup.Folder = probe.Folder;
            c.Backup.CopyToFolder = probe.CopyToFolder;
            c.Backup.KeepCount = probe.KeepCount;
        });
    }

    /// <summary>
    /// Default options are used for both the serialise and the deserialise step of the settings
    /// copy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();
}

/// <summary>Wakes once a minute and runs the scheduled backup when it is due.</summary>
public sealed class TillBackupWorker(TillBackupService backups, AgentConfigStore store,
    ILogger<TillBackupWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Give the app, EF and the admin pair a couple of minutes to settle before the first scheduled run.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stop); } catch (OperationCanceledException) { return; }

        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (store.Current.IsActivated &&
                    BackupSchedule.IsDue(store.Current.Backup, DateTime.UtcNow, TillBackupService.LocalOffset))
                    await backups.RunAsync("schedule", stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogError(ex, "Backup check failed"); }

            try { await Task.Delay(TimeSpan.FromMinutes(1), stop); } catch (OperationCanceledException) { break; }
        }
    }
}
