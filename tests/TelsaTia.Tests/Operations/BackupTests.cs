/*
 * Tests PlatformBackupService on a cloud OpsHost. With two backups kept, three runs leave two
 * files. A run into a path that has become a file fails, is entered in the history, and queues an
 * alert email. On PostgreSQL a run fails with a message that points to pg_dump.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Backup;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Tests.Operations;

public class BackupTests
{
    [Fact]
    public async Task Platform_backups_keep_the_set_number_and_a_failed_run_raises_an_alert()
    {
        await using var h = await OpsHost.StartAsync(HostRole.Cloud);
        var folder = Path.Combine(Path.GetTempPath(), "telsatia-backup-" + Guid.NewGuid().ToString("N"));
        // The final 2 is the number of backups kept, as the file count after three runs shows.
        await h.RunAsync<PlatformBackupService>(b => b.SaveAsync(true, "02:00", folder, null, 2));
        for (var i = 0; i < 3; i++)
        {
            // The clock moves one second before each run, so each run happens at a different time.
            h.Clock.UtcNow = h.Clock.UtcNow.AddSeconds(1);
            var run = await h.RunAsync<PlatformBackupService, BackupRunInfo>(b => b.RunNowAsync());
            Assert.True(run.Ok, run.Message);
        }
        Assert.Equal(2, BackupFiles.List(folder, PlatformBackupService.Prefix).Count);

        Directory.Delete(folder, true);
        // A plain file now sits at the folder's path, which makes the next run fail.
        File.WriteAllText(folder, "not a folder");
        var failed = await h.RunAsync<PlatformBackupService, BackupRunInfo>(b => b.RunNowAsync());
        Assert.False(failed.Ok);
        var s = await h.RunAsync<PlatformBackupService, BackupSettings>(b => b.GetAsync());
        // History reads newest first: the failed run, then the three good ones.
        Assert.Equal([false, true, true, true], s.History.Select(x => x.Ok));
        Assert.True(await h.RunAsync<IAppDbContext, bool>(db => db.EmailMessages.AnyAsync(m => m.Category == "alert")));
        File.Delete(folder);
    }

    [Fact]
    public async Task On_PostgreSQL_the_platform_backup_refuses_and_points_to_pg_dump()
    {
        await using var h = await OpsHost.StartAsync(HostRole.Cloud, true);
        var folder = Path.Combine(Path.GetTempPath(), "telsatia-backup-" + Guid.NewGuid().ToString("N"));
        await h.RunAsync<PlatformBackupService>(b => b.SaveAsync(true, "02:00", folder, null, 2));
        var run = await h.RunAsync<PlatformBackupService, BackupRunInfo>(b => b.RunNowAsync());
        // The folder is cleaned up before the assertion, so a failing assertion still leaves
        // nothing behind.
        Directory.Delete(folder);
        Assert.Equal((false, "Backup failed: Built-in backup supports SQLite (tills) and SQL Server. For PostgreSQL schedule pg_dump (see OPERATIONS.md)."),
            (run.Ok, run.Message));
    }
}
