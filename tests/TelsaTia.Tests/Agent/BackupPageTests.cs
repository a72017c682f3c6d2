/*
 * Drives the till agent's backup page over HTTP on a test till with made-up tenant, branch and
 * terminal ids. A cashier is sent to the denied page, while a manager lands on the POS. The
 * manager saves a daily backup at midnight that keeps two files, which makes a backup due, and
 * then backs up at once. Afterwards two files remain, one of them new, a copy sits in the second
 * folder, and no backup is due any more.
 */
using System.Net;
using TelsaTia.Agent;
using TelsaTia.Application.Backup;
using TelsaTia.Domain.Tenancy;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class BackupPageTests
{
    [Fact]
    public async Task A_manager_saves_the_backup_settings_backs_up_now_into_both_folders_and_old_backups_are_pruned()
    {
        await using var till = await TestTill.StartAsync(c => { c.TenantId = Guid.NewGuid(); c.BranchId = Guid.NewGuid(); c.TerminalId = Guid.NewGuid(); });
        till.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = "sealed");
        var cashier = await till.AddUserAsync(UserRole.Cashier, "1111");
        var manager = await till.AddUserAsync(UserRole.Manager, "2222");
        var folder = Path.Combine(till.DataDir, "backups");
        var copies = Path.Combine(till.DataDir, "copies");
        Directory.CreateDirectory(folder);
        // Three dated backups are seeded with matching write times, so pruning has older files to
        // remove.
        foreach (var day in new[] { 1, 2, 3 })
        {
            var old = Path.Combine(folder, $"pos-till-2026010{day}-020000.db");
            File.WriteAllText(old, "old");
            File.SetLastWriteTimeUtc(old, new DateTime(2026, 1, day));
        }

        Assert.Contains("Wrong PIN.", await (await till.LoginAsync(cashier, "9999")).Content.ReadAsStringAsync());
        await till.LoginAsync(cashier, "1111");
        Assert.Contains("/Denied", (await till.Http.GetAsync("/Backup")).Headers.Location?.OriginalString);
        await till.Http.GetAsync("/logout");
        Assert.Equal("/Pos", (await till.LoginAsync(manager, "2222")).Headers.Location?.OriginalString);

        var saved = await till.PostFormAsync("/Backup?handler=Save", ("Enabled", "true"), ("TimeOfDay", "00:00"), ("Folder", folder), ("CopyToFolder", copies), ("KeepCount", "2"));
        Assert.Contains("Saved.", await saved.Content.ReadAsStringAsync());
        var backup = till.App.Services.GetRequiredService<AgentConfigStore>().Current.Backup;
        // Setting the backup time to 00:00 makes a backup due straight away.
        Assert.True(BackupSchedule.IsDue(backup, DateTime.UtcNow, TillBackupService.LocalOffset));

        await till.PostFormAsync("/Backup?handler=Now");
        var kept = BackupFiles.List(folder, TillBackupService.Prefix);
        // A KeepCount of 2 prunes the folder to two files, one of them the backup just taken.
        Assert.Equal(2, kept.Count);
        Assert.Contains(kept, f => !f.Name.StartsWith("pos-till-2026010"));
        Assert.NotEmpty(Directory.GetFiles(copies));
        Assert.False(BackupSchedule.IsDue(till.App.Services.GetRequiredService<AgentConfigStore>().Current.Backup, DateTime.UtcNow, TillBackupService.LocalOffset));
    }
}
