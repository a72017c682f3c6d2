/*
 * Runs MaintenanceService on an agent host and on a cloud host, over rows of two ages, and checks
 * what each role trims. Sent outbox messages are trimmed only on the agent, processed-message
 * records only on the cloud, and resolved errors on both.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Support;
using TelsaTia.Domain.Sync;

namespace TelsaTia.Tests.Operations;

public class MaintenanceTests
{
    [Theory]
    [InlineData(HostRole.Agent)]
    [InlineData(HostRole.Cloud)]
    public async Task Maintenance_trims_what_the_host_keeps_past_its_retention(HostRole role)
    {
        await using var h = await OpsHost.StartAsync(role);
        var now = h.Clock.UtcNow;
        await h.RunAsync<IAppDbContext>(async db =>
        {
            // Each kind of row gets one old and one recent entry: sent outbox rows at 31 and 1
            // days, processed records at 124 and 4, resolved errors at 93 and 3.
            foreach (var days in new[] { 31, 1 })
            {
                db.OutboxMessages.Add(new OutboxMessage { Type = "sale", Status = OutboxStatus.Sent, CreatedAtUtc = now.AddDays(-days), SentAtUtc = now.AddDays(-days) });
                db.ProcessedMessages.Add(new ProcessedMessage { Type = "sale", ProcessedAtUtc = now.AddDays(-days * 4) });
                db.ErrorLogs.Add(new ErrorLog { Kind = "Old", IsResolved = true, OccurredAtUtc = now.AddDays(-days * 3), LastSeenAtUtc = now.AddDays(-days * 3) });
            }
            // A 60-day-old outbox row with no sent status. At most one sent message is ever
            // removed, so this row is never counted.
            db.OutboxMessages.Add(new OutboxMessage { Type = "sale", CreatedAtUtc = now.AddDays(-60) });
            await db.SaveChangesAsync();
        });

        var r = await h.RunAsync<MaintenanceService, MaintenanceResult>(m => m.RunAsync());
        // cloud is 1 on the cloud host and 0 on the agent, so the expected tuple is (1, 0, 1) on
        // the agent and (0, 1, 1) on the cloud.
        var cloud = role == HostRole.Cloud ? 1 : 0;
        Assert.Equal((1 - cloud, cloud, 1), (r.SentMessagesRemoved, r.ProcessedMessagesRemoved, r.ErrorsRemoved));
    }
}
