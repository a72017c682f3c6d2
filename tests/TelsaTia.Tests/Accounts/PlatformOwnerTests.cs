/*
 * Checks the platform owner account and its oversight of tenants. Only the first staff account is
 * created, sign-in ignores email case and refuses a wrong password, and the owner cannot
 * deactivate themself. With two tenants, one of them suspended, the list and overview counts
 * reflect both. Deactivating a tenant blocks its owner's sign-in until the tenant is reactivated.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Licensing;

namespace TelsaTia.Tests.Accounts;

public class PlatformOwnerTests
{
    [Fact]
    public async Task The_platform_owner_signs_in_sees_every_business_and_suspends_and_restores_one()
    {
        await using var cloud = await Cloud.StartAsync();
        var staff = cloud.Get<PlatformAccountService>();
        Assert.True(await staff.EnsureFirstAsync("Boss@Platform.test", "platform-pass", "Boss"));
        Assert.False(await staff.EnsureFirstAsync("other@platform.test", "platform-pass", "Other"));
        var boss = await staff.LoginAsync("boss@platform.test", "platform-pass");
        Assert.Equal("Boss", boss?.FullName);
        Assert.Null(await staff.LoginAsync("boss@platform.test", "wrong-pass"));
        await Assert.ThrowsAsync<AppException>(() => staff.SetActiveAsync(boss!.Id, false));

        var ana = await cloud.RegisterAsync();
        var bo = await cloud.RegisterAsync("bo@second.test");
        await cloud.Get<LicenseIssuer>().SetStatusAsync(bo.TenantId, LicenseStatus.Suspended, "Unpaid");
        var platform = cloud.Get<PlatformService>();
        var rows = await platform.TenantsAsync();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, r => Assert.Equal(("STARTER", 1, 1), (r.PackageCode, r.Branches, r.Users)));
        var overview = await platform.OverviewAsync();
        // Both tenants count as sign-ups this month. Only one still counts as a trial, and the
        // suspended one counts only under suspended.
        Assert.Equal((2, 1, 0, 1, 2), (overview.Tenants, overview.Trials, overview.PastDue, overview.Suspended, overview.SignUpsThisMonth));

        await platform.SetTenantActiveAsync(ana.TenantId, false);
        Assert.Null(await cloud.Get<AccountService>().LoginAsync("ana@corner.test", "secret-pass"));
        Assert.False((await cloud.Get<PlatformService>().TenantAsync(ana.TenantId)).IsActive);
        await platform.SetTenantActiveAsync(ana.TenantId, true);
        Assert.NotNull(await cloud.Get<AccountService>().LoginAsync("ana@corner.test", "secret-pass"));
    }
}
