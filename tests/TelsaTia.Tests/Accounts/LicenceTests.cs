/*
 * Walks one tenant's Starter trial through its life. While the trial runs, it can sell and add
 * users but not open a second branch, and features outside the plan are masked. Fifteen days on,
 * selling still works within the grace days but growth is refused with 402. Seven more days stop
 * selling too. Extending the licence by one restores selling and user headroom, but still not a
 * new branch.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;

namespace TelsaTia.Tests.Accounts;

public class LicenceTests
{
    [Fact]
    public async Task A_trial_sells_and_grows_under_its_caps_refuses_new_things_once_ended_and_grows_again_when_renewed()
    {
        await using var cloud = await Cloud.StartAsync();
        var owner = await cloud.RegisterAsync();
        var licence = cloud.Get<LicenseService>();
        await licence.RequireCanSellAsync();
        await licence.RequireHeadroomAsync(LimitKind.Users);
        var branch = await Assert.ThrowsAsync<AppException>(() => cloud.Get<BranchService>().CreateAsync("DT1", "Downtown", null, null));
        Assert.Equal(402, branch.StatusCode);
        // Of the three features requested, only inventory control and loyalty come back, so branch
        // transfers lie outside the Starter plan.
        Assert.Equal(FeatureFlags.InventoryControl | FeatureFlags.Loyalty, await licence.EffectiveFeaturesAsync(
            FeatureFlags.InventoryControl | FeatureFlags.BranchTransfers | FeatureFlags.Loyalty));
        var snapshot = await licence.SnapshotAsync();
        Assert.Equal(("STARTER", LicenseStatus.Trial), (snapshot.PackageCode, snapshot.Status));

        cloud.Clock.UtcNow = cloud.Clock.UtcNow.AddDays(15);
        // The service is taken again from a new scope, as a request would get it, before the
        // licence is checked against the moved clock.
        licence = cloud.Get<LicenseService>();
        await licence.RequireCanSellAsync();   // within the grace days
        Assert.Equal(402, (await Assert.ThrowsAsync<AppException>(() => licence.RequireHeadroomAsync(LimitKind.Users))).StatusCode);
        cloud.Clock.UtcNow = cloud.Clock.UtcNow.AddDays(7);
        Assert.Equal(402, (await Assert.ThrowsAsync<AppException>(() => licence.RequireCanSellAsync())).StatusCode);
        // The snapshot taken at the start gives the same answer as the service once the clock is
        // past the grace days.
        Assert.False(snapshot.CanSell(cloud.Clock.UtcNow));

        await cloud.Get<LicenseIssuer>().ExtendAsync(owner.TenantId, 1);
        licence = cloud.Get<LicenseService>();
        await licence.RequireCanSellAsync();
        await licence.RequireHeadroomAsync(LimitKind.Users);
        await Assert.ThrowsAsync<AppException>(() => licence.RequireHeadroomAsync(LimitKind.Branches));
    }
}
