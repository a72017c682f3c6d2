/*
 * Writes a backup of the context's own database into a given folder and returns the file's path
 * and size. The EF Core provider name picks the route. SQLite is copied with VACUUM INTO and then
 * reopened read-only and checked. SQL Server runs its native BACKUP DATABASE, and the file's
 * existence is confirmed afterwards. Any other provider is refused. File names come from
 * BackupFiles.FileName, with a "db" or "bak" extension.
 */
using TelsaTia.Application.Backup;
using TelsaTia.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Infrastructure.Backup;

/// <summary>
/// The provider-specific half of the backup job: run the dump, prove it is intact, and report where it
/// landed and how large it is.
/// </summary>
public sealed class DatabaseBackup(AppDbContext db) : IDatabaseBackup
{
    public async Task<BackupFileResult> CreateAsync(string folder, string prefix, DateTime nowUtc, CancellationToken ct = default)
    {
        // A null provider name becomes "", which matches neither branch and ends in the
        // NotSupportedException below.
        var provider = db.Database.ProviderName ?? "";

        string path;
        if (provider.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            path = Path.Combine(folder, BackupFiles.FileName(prefix, nowUtc, "db"));
            if (File.Exists(path)) File.Delete(path);   // VACUUM INTO refuses to overwrite an existing file

            // VACUUM INTO copies the open database into a fresh file, defragmented and with no journal.
            // The result is a normal SQLite database you can copy back over app.db to restore.
            await db.Database.ExecuteSqlRawAsync("VACUUM INTO {0}", [path], ct);

            // A backup that cannot be opened and checked is not a backup, so prove the file is good now,
            // while it is still fresh and while someone is watching the run.
            await VerifySqliteAsync(path, ct);
            // The size is read only after the integrity check has passed.
            return new BackupFileResult(path, new FileInfo(path).Length);
        }

        if (provider.Contains("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            // The name comes from the open connection's current database, so the backup covers
            // whatever database the context points at.
            var name = db.Database.GetDbConnection().Database;
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Cannot tell which database to back up.");

            path = Path.Combine(folder, BackupFiles.FileName(prefix, nowUtc, "bak"));
            // The SQL Server service writes this file, not us. Bracket the name in case it has a dash.
            var quoted = "[" + name.Replace("]", "]]") + "]";

            // The timeout is set on this context, so it also applies to any later commands on the
            // same instance.
            db.Database.SetCommandTimeout(TimeSpan.FromMinutes(30));   // a large database can take a while
            // INIT overwrites any earlier backup sets in the file. CHECKSUM makes the server
            // verify page checksums while writing. The path is passed as a parameter, while the
            // name is concatenated in its quoted form.
            await db.Database.ExecuteSqlRawAsync("BACKUP DATABASE " + quoted + " TO DISK = {0} WITH INIT, CHECKSUM, STATS = 10", [path], ct);

            // The file is written on the database server's side, so this process checks that it
            // can see the same path.
            if (!File.Exists(path))
                throw new InvalidOperationException("SQL Server reported success but the file is not visible from this server. "
                    + "The folder must be a place both SQL Server and this application can reach (a shared or local drive on the database machine).");

            return new BackupFileResult(path, new FileInfo(path).Length);
        }

        throw new NotSupportedException("Built-in backup supports SQLite (tills) and SQL Server. For PostgreSQL schedule pg_dump (see OPERATIONS.md).");
    }

    /// <summary>Open the fresh copy read-only and ask SQLite to check it. Throws if the file is damaged or unreadable.</summary>
    private static async Task VerifySqliteAsync(string path, CancellationToken ct)
    {
        // With pooling off, the file is released as soon as the connection is disposed.
        var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using var con = new SqliteConnection(csb.ToString());
        await con.OpenAsync(ct);

        await using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA quick_check;";
        // quick_check returns "ok" or a first error message. A null result becomes an empty string
        // and therefore fails the comparison.
        var result = Convert.ToString(await cmd.ExecuteScalarAsync(ct));
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The backup file failed its integrity check: " + result);
    }
}
