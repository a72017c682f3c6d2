/*
 * Seeds refused outbox messages straight into the till's database and works them through the index
 * and Sync pages as an owner. It checks that sync-now needs a login, that retry moves messages
 * back to Pending, and that the Sync page's per-message discard and retry act on one message each.
 */
using System.Net;
using TelsaTia.Agent;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class StatusPagesTests
{
    [Fact]
    public async Task The_owner_sees_refused_messages_retries_them_from_the_index_and_discards_one_on_the_sync_page()
    {
        var tenant = Guid.NewGuid();
        await using var till = await TestTill.StartAsync(c => { c.TenantId = tenant; c.BranchId = Guid.NewGuid(); c.TerminalId = Guid.NewGuid(); });
        till.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = "sealed");
        // Before anyone logs in, sync-now answers with a redirect. After the owner logs in, the
        // same call returns Accepted.
        Assert.Equal(HttpStatusCode.Redirect, (await till.Http.PostAsync("/agent/sync-now", null)).StatusCode);
        await till.LoginAsync(await till.AddUserAsync(UserRole.Owner, "3333"), "3333");

        // Builds a Rejected message for this tenant whose LastError, "Shift closed", is the text
        // the index page is expected to show.
        OutboxMessage Refused(string type) => new() { TenantId = tenant, Type = type, Status = OutboxStatus.Rejected, LastError = "Shift closed", CreatedAtUtc = DateTime.UtcNow };
        var (sale, count) = (Refused("sale.completed"), Refused("stock.adjusted"));
        using (var scope = till.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.OutboxMessages.AddRange(sale, count);
            await db.SaveChangesAsync();
        }
        // The index page lists the refusal reason of the seeded messages.
        Assert.Contains("Shift closed", await till.Http.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.Accepted, (await till.Http.PostAsync("/agent/sync-now", null)).StatusCode);

        // Retry on the index acts on both rejected messages. The check below finds both Pending.
        await till.PostFormAsync("/?handler=Retry");
        Assert.Contains("stock.adjusted", await till.Http.GetStringAsync("/Sync?show=queue"));
        using (var scope = till.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            Assert.All(await db.OutboxMessages.Where(m => m.Id == sale.Id || m.Id == count.Id).ToListAsync(), m => Assert.Equal(OutboxStatus.Pending, m.Status));
            // Sets both rows back to Rejected in the database without loading them, so the Sync
            // page's actions start from refused messages again.
            await db.OutboxMessages.Where(m => m.Id == sale.Id || m.Id == count.Id).ExecuteUpdateAsync(u => u.SetProperty(m => m.Status, OutboxStatus.Rejected));
        }

        await till.PostFormAsync($"/Sync?handler=Discard&id={count.Id}&show=rejected");
        await till.PostFormAsync($"/Sync?handler=Retry&id={sale.Id}&show=rejected");
        // SingleAsync fails if both ids are still found. Passing needs the discarded message gone
        // from this query and the retried one Pending.
        using (var scope = till.App.Services.CreateScope())
            Assert.Equal(OutboxStatus.Pending, (await scope.ServiceProvider.GetRequiredService<AppDbContext>().OutboxMessages
                .SingleAsync(m => m.Id == sale.Id || m.Id == count.Id)).Status);
    }
}
