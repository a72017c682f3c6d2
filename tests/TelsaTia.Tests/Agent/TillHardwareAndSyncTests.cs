/*
 * Checks the till's cross-origin rule for hardware endpoints, its background sync when the cloud
 * can't be reached, and outbox housekeeping. The first two start the till with a terminal id and
 * cloud address already in agent.json. The sync test polls SyncStatus after triggering a round,
 * because the round runs in the background.
 */
using TelsaTia.Agent;
using TelsaTia.Agent.Sync;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Sync;
using TelsaTia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class TillHardwareAndSyncTests
{
    /// <summary>
    /// Seeds agent.json with a new terminal id and the given cloud address.
    /// </summary>
    static Action<AgentConfig> Activated(string cloud) => c => { c.TerminalId = Guid.NewGuid(); c.CloudUrl = cloud; };

    [Fact]
    public async Task Hardware_endpoints_take_cross_origin_calls_from_the_cloud_host_only()
    {
        await using var till = await TestTill.StartAsync(Activated("https://cloud.example.test"));
        till.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = "sealed");

        // Sends a CORS preflight for a POST to the drawer endpoint. It returns the single allowed
        // origin, or null when the header is absent.
        async Task<string?> PreflightAsync(string origin)
        {
            var req = new HttpRequestMessage(HttpMethod.Options, "/hw/drawer");
            req.Headers.Add("Origin", origin);
            req.Headers.Add("Access-Control-Request-Method", "POST");
            var res = await till.Http.SendAsync(req);
            return res.Headers.TryGetValues("Access-Control-Allow-Origin", out var v) ? v.Single() : null;
        }

        // Only the configured cloud address gets the allow-origin header back.
        Assert.Equal("https://cloud.example.test", await PreflightAsync("https://cloud.example.test"));
        Assert.Null(await PreflightAsync("https://elsewhere.example.test"));
    }

    [Fact]
    public async Task An_offline_sync_round_records_the_error_and_the_till_stays_offline()
    {
        await using var till = await TestTill.StartAsync(Activated("http://127.0.0.1:9"));
        var vault = till.App.Services.GetRequiredService<TokenVault>();
        // Stores a token protected by the till's TokenVault, so the sync round has a device token
        // to use.
        till.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = vault.Protect("device-token"));
        var status = till.App.Services.GetRequiredService<SyncStatus>();
        status.TriggerNow();

        // Polls up to 100 times at 100 ms, so about ten seconds, until the round records an error.
        for (var i = 0; i < 100 && status.LastError is null; i++) await Task.Delay(100);
        Assert.NotNull(status.LastError);
        // A failed round leaves the till offline, with no time of last success.
        Assert.False(status.Online);
        Assert.Null(status.LastSuccessUtc);
    }

    [Fact]
    public async Task Housekeeping_on_the_till_trims_messages_sent_more_than_thirty_days_ago_only()
    {
        await using var till = await TestTill.StartAsync();
        using var scope = till.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Builds a sent message whose sent and created times are the given number of days in the
        // past.
        OutboxMessage Sent(int daysAgo) => new() { Type = "sale.completed", Status = OutboxStatus.Sent, SentAtUtc = DateTime.UtcNow.AddDays(-daysAgo), CreatedAtUtc = DateTime.UtcNow.AddDays(-daysAgo) };
        // Seeds one message sent 40 days ago, one sent 2 days ago, and one created 50 days ago
        // that was never marked sent. Only the first is expected to be trimmed.
        db.OutboxMessages.AddRange(Sent(40), Sent(2), new OutboxMessage { Type = "sale.completed", CreatedAtUtc = DateTime.UtcNow.AddDays(-50) });
        await db.SaveChangesAsync();

        var result = await scope.ServiceProvider.GetRequiredService<MaintenanceService>().RunAsync();

        Assert.Equal(1, result.SentMessagesRemoved);
        // Counts with query filters ignored, so every remaining row is counted and the two
        // survivors are found.
        Assert.Equal(2, await db.OutboxMessages.IgnoreQueryFilters().CountAsync());
    }
}
