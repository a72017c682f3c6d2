/*
 * Checks licence-key handling on an installation that has no licence public key. Applying a key is
 * refused and leaves the trial in place, a malformed key is rejected on its shape alone, and
 * moving the clock back two days makes the installation report that its clock looks wrong.
 */
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Licensing;

namespace TelsaTia.Tests.Accounts;

public class LicenceKeyTests
{
    [Fact]
    public async Task Without_a_public_key_a_pasted_key_is_refused_a_malformed_key_is_refused_and_a_clock_turned_back_is_caught()
    {
        await using var cloud = await Cloud.StartAsync();
        await cloud.RegisterAsync();
        var keys = cloud.Get<LicenseKeyService>();

        var status = await keys.StatusAsync();
        Assert.False(status.HasPublicKey);
        Assert.StartsWith("INST-", status.InstallationId);
        // The key text only has to look like a key here; the refusal comes from the missing public
        // key, so the licence stays on its trial.
        var refused = await Assert.ThrowsAsync<DomainException>(() => keys.ApplyAsync("CPOSL1.e30.AAAA"));
        Assert.Equal("This installation has no licence public key.", refused.Message);
        Assert.Equal(LicenseStatus.Trial, (await cloud.Get<LicenseService>().CurrentAsync())!.Status);
        // The key's shape is checked before any public key is read, so the second text is never used as one.
        Assert.Equal("That is not a licence key.", LicenseTokens.Verify("pasted text", "unread").Reason);

        var install = cloud.Get<InstallationService>();
        Assert.True(await install.ClockLooksRightAsync());
        cloud.Clock.UtcNow = cloud.Clock.UtcNow.AddDays(-2);
        Assert.False(await cloud.Get<InstallationService>().ClockLooksRightAsync());
    }
}
