/*
 * Names backup files with a UTC timestamp, lists the matching files in a folder newest-first, and
 * deletes whatever is past the keep count. The sorting only works because the timestamp is
 * fixed-width.
 */
namespace TelsaTia.Application.Backup;

using System.Text.RegularExpressions;

/// <summary>Names and retention for backup files.</summary>
public static class BackupFiles
{
    /// <summary>
    /// Produces "prefix-yyyyMMdd-HHmmss.ext" from the UTC time passed in.
    /// </summary>
    public static string FileName(string prefix, DateTime nowUtc, string ext)
        => $"{prefix}-{nowUtc:yyyyMMdd-HHmmss}.{ext}";

    /// <summary>
    /// Only the .db and .bak extensions match, ignoring case, so files with any other extension are
    /// never listed or deleted.
    /// </summary>
    private static Regex Pattern(string prefix)
        => new("^" + Regex.Escape(prefix) + @"-\d{8}-\d{6}\.(db|bak)$", RegexOptions.IgnoreCase);

    public static IReadOnlyList<FileInfo> List(string folder, string prefix)
    {
        // A missing folder gives an empty list instead of an error.
        if (!Directory.Exists(folder)) return Array.Empty<FileInfo>();
        var rx = Pattern(prefix);
        return new DirectoryInfo(folder).GetFiles()
            .Where(f => rx.IsMatch(f.Name))
            .OrderByDescending(f => f.Name) // the timestamp makes this newest-first
            .ToList();
    }

    public static int Retain(string folder, string prefix, int keep)
    {
        // A keep count of zero or less still keeps the newest file; with keep 14 and 16 matching
        // files, the two oldest go.
        keep = Math.Max(1, keep);
        var removed = 0;
        foreach (var old in List(folder, prefix).Skip(keep))
        {
            // Only IOException is swallowed; any other exception from Delete reaches the caller,
            // and the returned count includes only files actually removed.
            try { old.Delete(); removed++; }
            catch (IOException) { /* in use (e.g. a backup being restored) - try next time */ }
        }
        return removed;
    }
}
