/*
 * Checks release bookkeeping. A second published current build for a product takes over as
 * current, and an unpublished draft stays out of both the current and the published lists.
 * Deleting the current build makes the newest remaining published build current again.
 */
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Licensing;

namespace TelsaTia.Tests.Accounts;

public class ReleaseTests
{
    [Fact]
    public async Task An_update_check_gets_the_current_build_drafts_stay_hidden_and_deleting_it_falls_back_to_the_newest()
    {
        await using var cloud = await Cloud.StartAsync();
        var releases = cloud.Get<ReleaseService>();
        var first = new AppRelease { Product = "desktop", Version = "1.0.0", IsPublished = true, IsCurrent = true };
        await releases.SaveAsync(first);
        // The clock moves an hour so that the two builds differ in time, which gives the published
        // order and "newest" a definite meaning.
        cloud.Clock.UtcNow = cloud.Clock.UtcNow.AddHours(1);
        var second = new AppRelease { Product = "desktop", Version = "1.1.0", IsPublished = true, IsCurrent = true };
        await releases.SaveAsync(second);
        await releases.SaveAsync(new AppRelease { Product = "desktop", Version = "1.2.0" });

        Assert.Equal("1.1.0", (await cloud.Get<ReleaseService>().CurrentAsync("desktop"))?.Version);
        Assert.Equal(["1.1.0", "1.0.0"], (await cloud.Get<ReleaseService>().PublishedAsync()).Select(r => r.Version));
        Assert.Single(await cloud.Get<ReleaseService>().AllAsync(), r => r.IsCurrent);

        await cloud.Get<ReleaseService>().DeleteAsync(second.Id);
        Assert.Equal("1.0.0", (await cloud.Get<ReleaseService>().CurrentAsync("desktop"))?.Version);
    }
}
