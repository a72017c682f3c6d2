/*
 * A contract for writing a backup of the live database, given a target folder, a name prefix and
 * the current UTC time, and returning a BackupFileResult.
 */
namespace TelsaTia.Application.Backup;

/// <summary>Online, consistent copy of a live database.</summary>
public interface IDatabaseBackup
{
    Task<BackupFileResult> CreateAsync(string folder, string prefix, DateTime nowUtc, CancellationToken ct = default);
}
