/*
 * Holds the backup settings shape, the record of one run and the file a backup produced, plus the
 * static rules that decide when a backup is due. BackupRunner and PlatformBackupService rely on
 * these rules. TryParseTime reads the daily time, IsDue compares it with the last attempt and last
 * success, and ValidateFolder checks a folder before anything is written there.
 */
namespace TelsaTia.Application.Backup;

using System.Globalization;

/// <summary>Schedule settings (shared shape for host and tenant) and the due-time rule.</summary>
public sealed class BackupSettings
{
    /// <summary>
    /// BackupRunner.RunAsync trims History to this many entries after each run.
    /// </summary>
    public const int MaxHistory = 20;
    public bool Enabled { get; set; }
    /// <summary>
    /// Apply stores this in the form "02:00", so an input of "2:00" is saved as "02:00".
    /// </summary>
    public string TimeOfDay { get; set; } = "02:00";
    /// <summary>The first folder: here backups are saved and restore is done from here.</summary>
    public string? Folder { get; set; }
    /// <summary>Optional SECOND folder. Every backup is copied here too, and retention is
    /// applied here as well - so one bad disk or one deleted folder is not a total loss.</summary>
    public string? CopyToFolder { get; set; }
    /// <summary>
    /// Apply accepts 1 to 365, and BackupFiles.Retain still treats anything below 1 as 1.
    /// </summary>
    public int KeepCount { get; set; } = 14;
    /// <summary>
    /// Stamped before every run, whether it succeeds or fails, and IsDue uses it for the retry
    /// wait.
    /// </summary>
    public DateTime? LastAttemptUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public string? LastMessage { get; set; }
    public bool LastOk { get; set; }
    /// <summary>
    /// Newest run first.
    /// </summary>
    public List<BackupRunInfo> History { get; set; } = new();
}

public sealed record BackupRunInfo(
    DateTime WhenUtc,
    bool Ok,
    string Trigger,
    string? File,
    long SizeBytes,
    string Message);

public sealed record BackupFileResult(string Path, long SizeBytes);

public static class BackupSchedule
{
    /// <summary>How long a FAILED backup must wait before the schedule tries again on its own.
    /// Until a backup actually succeeds, every minute is a chance to recover.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Null becomes empty and is trimmed. Both "02:00" and "2:00" parse, while text with seconds or
    /// AM/PM does not.
    /// </summary>
    public static bool TryParseTime(string? text, out TimeOnly time)
        => TimeOnly.TryParseExact((text ?? "").Trim(), new[] { "HH:mm", "H:mm" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    /// <summary>
    /// Due once the daily time has passed today (in the business offset) and no backup has
    /// SUCCEEDED yet for that day. A FAILED run also counts as an attempt: the next try for the
    /// same day waits <see cref="RetryAfter"/>, and the next day — or an Admin's Run now — puts
    /// it straight back in scope. So a backup that failed on a full disk is not abandoned until
    /// tomorrow: it runs again on its own the moment the disk is fixed.
    /// </summary>
    public static bool IsDue(BackupSettings s, DateTime nowUtc, TimeSpan utcOffset)
    {
        // A disabled schedule, a blank folder or an unparsable time is never due.
        if (!s.Enabled || string.IsNullOrWhiteSpace(s.Folder) || !TryParseTime(s.TimeOfDay, out var time))
            return false;
        // Example: at 23:30 UTC with a +3h offset, the local time is 02:30 on the following day.
        var local = nowUtc + utcOffset;
        if (TimeOnly.FromDateTime(local) < time) return false;
        // Both timestamps are compared as local dates, so a success late in the UTC evening can
        // count for the next local day.
        if (s.LastSuccessUtc is { } ok && (ok + utcOffset).Date == local.Date) return false;
        // Example: after a failure at 02:00 UTC the run is not due at 02:20, and it is due again
        // at 02:30, because 30 minutes is not less than RetryAfter.
        if (s.LastAttemptUtc is { } attempt && nowUtc - attempt < RetryAfter)
            return false;
        return true;
    }

    /// <summary>Rejects anything that is not a full path - a backup must always know exactly
    /// where it is writing, and never be allowed to wander with '..'.</summary>
    public static string? ValidateFolder(string? folder, string what)
    {
        // Returns null when the folder is acceptable; otherwise it returns a message that starts
        // with the given label.
        if (string.IsNullOrWhiteSpace(folder)) return what + " is required.";
        var f = folder.Trim();
        if (!System.IO.Path.IsPathRooted(f))
            return what + " must be a full path such as D:\\Backups or /var/backups/telsatia.";
        // The path is split on both separators, so only a whole ".." segment is rejected and a
        // name like "a..b" passes.
        if (f.Split('/', '\\').Contains("..")) return what + " cannot contain '..'.";
        if (f.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
            return what + " contains characters that are not allowed.";
        return null;
    }
}
