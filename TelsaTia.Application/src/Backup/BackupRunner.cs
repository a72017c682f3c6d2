/*
 * Performs one backup against a settings object, updates that object's status and history, and
 * does not save it. RunAsync validates the first folder and creates the backup. It then optionally
 * copies the file to the second folder and prunes both folders. Any failure is turned into a
 * failed BackupRunInfo, except cancellation. Apply is the single validation path for edits, and it
 * checks everything before changing the target.
 */
namespace TelsaTia.Application.Backup;

/// <summary>
/// Runs one backup against a settings object and keeps the history tidy. It mutates the
/// settings it is given and leaves saving to the caller: the host keeps one settings row for
/// all tenants, a tenant has its own — the scheduling and running logic is the same.
/// </summary>
public sealed class BackupRunner(IDatabaseBackup backup)
{
    /// <summary>
    /// A cancellation propagates without adding a history entry, while LastAttemptUtc is already
    /// set.
    /// </summary>
    public async Task<BackupRunInfo> RunAsync(BackupSettings s, string prefix, string trigger,
        DateTime nowUtc, CancellationToken ct = default)
    {
        // Set first so that a failure still counts as an attempt, which starts the RetryAfter wait
        // in IsDue.
        s.LastAttemptUtc = nowUtc;
        BackupRunInfo info;
        try
        {
            var err = BackupSchedule.ValidateFolder(s.Folder, "Backup folder");
            // An invalid folder lands in the failure branch below as "Backup failed: ..." and no
            // file is written.
            if (err != null) throw new InvalidOperationException(err);
            var folder = s.Folder!.Trim();
            Directory.CreateDirectory(folder);

            var made = await backup.CreateAsync(folder, prefix, nowUtc, ct);
            // Size is shown in MiB, so 15728640 bytes reads "15.0 MB".
            var note = new List<string> { $"Saved {Path.GetFileName(made.Path)} ({made.SizeBytes / 1048576.0:0.0} MB)." };

            if (!string.IsNullOrWhiteSpace(s.CopyToFolder))
            {
                // A problem with the second folder only adds a warning, and the run still counts
                // as a success.
                try
                {
                    var copyErr = BackupSchedule.ValidateFolder(s.CopyToFolder, "Second folder");
                    if (copyErr != null) throw new InvalidOperationException(copyErr);
                    var second = s.CopyToFolder!.Trim();
                    Directory.CreateDirectory(second);
                    // Copying with the same file name overwrites an earlier copy that has that
                    // name.
                    File.Copy(made.Path, Path.Combine(second, Path.GetFileName(made.Path)), overwrite: true);
                    BackupFiles.Retain(second, prefix, s.KeepCount);
                    note.Add("Copied to the second folder.");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    note.Add("WARNING: could not copy to the second folder - " + e.Message);
                }
            }

            // The first folder is pruned after the copy. An UnauthorizedAccessException here
            // reaches the outer catch and marks the whole run failed.
            var removed = BackupFiles.Retain(folder, prefix, s.KeepCount);
            if (removed > 0) note.Add($"Removed {removed} old backup(s).");

            s.LastOk = true;
            s.LastSuccessUtc = nowUtc;
            info = new BackupRunInfo(nowUtc, true, trigger, made.Path, made.SizeBytes, string.Join(" ", note));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // LastSuccessUtc is left unchanged, so IsDue keeps the day in scope for a retry.
            s.LastOk = false;
            info = new BackupRunInfo(nowUtc, false, trigger, null, 0, "Backup failed: " + e.Message);
        }

        s.LastMessage = info.Message;
        // New entries go to the front; at 21 entries, the one at index 20 is removed.
        s.History.Insert(0, info);
        if (s.History.Count > BackupSettings.MaxHistory)
            s.History.RemoveRange(BackupSettings.MaxHistory, s.History.Count - BackupSettings.MaxHistory);
        return info;
    }

    /// <summary>Changes the settings the way the Backup screen does (one validation, so the
    /// tenant changing its own backup and the host changing a tenant's cannot drift apart).</summary>
    public static void Apply(BackupSettings target, bool enabled, string timeOfDay, string folder, string? copyTo, int keep)
    {
        // Every check runs before the first assignment, so rejected input leaves the target
        // untouched and raises an AppException with code 400.
        if (!BackupSchedule.TryParseTime(timeOfDay, out var time))
            throw new Abstractions.AppException("Time must look like 02:00 (24 hour).", 400);
        if (keep is < 1 or > 365) throw new Abstractions.AppException("Keep between 1 and 365 backups.", 400);
        var err = BackupSchedule.ValidateFolder(folder, "Backup folder");
        if (err != null) throw new Abstractions.AppException(err, 400);
        if (!string.IsNullOrWhiteSpace(copyTo))
        {
            var copyErr = BackupSchedule.ValidateFolder(copyTo, "Second folder");
            if (copyErr != null) throw new Abstractions.AppException(copyErr, 400);
        }
        // Both folders are compared after trimming, without trailing separators and ignoring case,
        // so "D:\Backups\" and "d:\backups" are treated as the same folder.
        if (!string.IsNullOrWhiteSpace(copyTo) &&
            string.Equals(copyTo.Trim().TrimEnd('/', '\\'), folder.Trim().TrimEnd('/', '\\'),
                StringComparison.OrdinalIgnoreCase))
            throw new Abstractions.AppException("The second folder must be a different place from the first.", 400);

        target.Enabled = enabled;
        target.TimeOfDay = time.ToString("HH:mm");
        target.Folder = folder.Trim();
        // A blank second folder is stored as null, which turns the copy off.
        target.CopyToFolder = string.IsNullOrWhiteSpace(copyTo) ? null : copyTo.Trim();
        target.KeepCount = keep;
    }
}
