/*
 * Checks that a desktop till, once created and activated on a fresh cloud, counts as online on
 * both the fleet dashboard and the sync monitor. It then checks that the branch turns stale once
 * the test clock moves ahead with no further contact from the till.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Sync;
using TelsaTia.Contracts;
using TelsaTia.Infrastructure.Persistence;

namespace TelsaTia.Tests.Accounts;

public class FleetTests
{
    [Fact]
    public async Task An_activated_desktop_till_shows_online_on_the_owners_fleet_and_sync_monitor_then_goes_stale()
    {
        await using var cloud = await Cloud.StartAsync();
        await cloud.RegisterAsync();
        var branch = await cloud.Get<AppDbContext>().Branches.SingleAsync();
        var till = await cloud.Get<TerminalService>().CreateDesktopAsync(branch.Id, "Front till");
        await cloud.Get<TerminalService>().ActivateAsync(new ActivateTerminalRequest(till.ActivationCode, "SHOP-PC", "1.0.1"));

        var fleet = await cloud.Get<DashboardService>().FleetAsync();
        Assert.Equal((BranchLiveState.Online, 1, 1), (fleet.Branches.Single().State, fleet.TillsOnline, fleet.TillsTotal));
        var sync = await cloud.Get<SyncMonitorService>().OverviewAsync();
        Assert.Equal(("T01", "SHOP-PC", 1), (sync.Tills.Single().Code, sync.Tills.Single().MachineName, sync.OnlineTills));
        Assert.True(sync.TenantVersion > 0);

        // Thirty minutes without contact from the till is enough for the fleet view to report the
        // branch as stale; only the test clock moves, and no real time passes.
        cloud.Clock.UtcNow = cloud.Clock.UtcNow.AddMinutes(30);
        Assert.Equal(BranchLiveState.Stale, (await cloud.Get<DashboardService>().FleetAsync()).Branches.Single().State);
    }
}
