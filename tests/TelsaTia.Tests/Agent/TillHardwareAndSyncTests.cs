using TelsaTia.Agent;
using TelsaTia.Agent.Sync;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class TillHardwareAndSyncTests
{
    static Action<AgentConfig> Activated(string cloud) => c => { c.TerminalId = Guid.NewGuid(); c.CloudUrl = cloud; };

    [Fact]
    public async Task Hardware_endpoints_take_cross_origin_calls_from_the_cloud_host_only()
    {
        await using var till = await TestTill.StartAsync(Activated("https://cloud.example.test"));
        till.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = "sealed");

        async Task<string?> PreflightAsync(string origin)
        {
            var req = new HttpRequestMessage(HttpMethod.Options, "/hw/drawer");
            req.Headers.Add("Origin", origin);
            req.Headers.Add("Access-Control-Request-Method", "POST");
            var res = await till.Http.SendAsync(req);
            return res.Headers.TryGetValues("Access-Control-Allow-Origin", out var v) ? v.Single() : null;
        }

        Assert.Equal("https://cloud.example.test", await PreflightAsync("https://cloud.example.test"));
        Assert.Null(await PreflightAsync("https://elsewhere.example.test"));
    }

    [Fact]
    public async Task An_offline_sync_round_records_the_error_and_the_till_stays_offline()
    {
        await using var till = await TestTill.StartAsync(Activated("http://127.0.0.1:9"));
        var vault = till.App.Services.GetRequiredService<TokenVault>();
        till.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = vault.Protect("device-token"));
        var status = till.App.Services.GetRequiredService<SyncStatus>();
        status.TriggerNow();

        for (var i = 0; i < 100 && status.LastError is null; i++) await Task.Delay(100);
        Assert.NotNull(status.LastError);
        Assert.False(status.Online);
        Assert.Null(status.LastSuccessUtc);
    }
}
