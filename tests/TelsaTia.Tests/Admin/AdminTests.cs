/*
 * Covers tenant administration on a fresh cloud. Branch codes are upper-cased and unique, and a
 * branch location needs both coordinates before its pin shows on the fleet map. Resetting a till's
 * activation voids the old code, a deactivated till cannot activate, and codes match regardless of
 * case. Users need a PIN and a unique email, and a cashier's permissions follow the role until
 * custom ones are set, then are none once disabled. Settings keep only licensed features and
 * accept a valid offset, and a void override needs another approver's correct PIN.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Accounts;
using TelsaTia.Tests.Inventory;

namespace TelsaTia.Tests.Admin;

public class AdminTests
{
    [Fact]
    public async Task A_branch_code_is_upper_cased_and_unique_and_its_pin_shows_on_the_fleet_map()
    {
        // Only the cloud is kept from the returned values, and the next line disposes of it at the
        // end.
        var (cloud, _, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        var branches = cloud.Get<BranchService>();
        await branches.CreateAsync("dt1", "Downtown", null, null);
        // "dt1" was stored as DT1, so this upper-case repeat clashes with it.
        await Assert.ThrowsAsync<AppException>(() => branches.CreateAsync("DT1", "Again", null, null));
        var dt1 = (await branches.ListAsync()).Single(b => b.Code == "DT1").Id;

        // A latitude without a longitude is refused.
        await Assert.ThrowsAsync<AppException>(() => branches.SetLocationAsync(dt1, 6.9, null));
        await branches.SetLocationAsync(dt1, 6.9, 79.8);
        var pin = (await cloud.Get<DashboardService>().FleetAsync()).Branches.Single(b => b.Code == "DT1");
        // The branch has no terminal, so its pin shows NoTill rather than online or stale.
        Assert.Equal((6.9, 79.8, BranchLiveState.NoTill), (pin.Lat, pin.Lng, pin.State));
    }

    [Fact]
    public async Task A_new_activation_code_replaces_the_old_one_and_a_revoked_till_cannot_activate()
    {
        await using var cloud = await Cloud.StartAsync();
        await cloud.RegisterAsync();
        var branch = await cloud.Get<AppDbContext>().Branches.SingleAsync();
        var terminals = cloud.Get<TerminalService>();
        var first = await terminals.CreateDesktopAsync(branch.Id, "Front");
        Assert.Equal("T01", first.Code);

        // Resetting issues a new code, and from then on the first code is refused.
        var second = await terminals.ResetActivationAsync(first.TerminalId);
        await Assert.ThrowsAsync<AppException>(() => terminals.ActivateAsync(new ActivateTerminalRequest(first.ActivationCode, "PC", "1.0")));
        // The second code is still valid, yet activation fails while the till is inactive.
        await terminals.SetActiveAsync(first.TerminalId, false);
        await Assert.ThrowsAsync<AppException>(() => terminals.ActivateAsync(new ActivateTerminalRequest(second.ActivationCode, "PC", "1.0")));

        await terminals.SetActiveAsync(first.TerminalId, true);
        // The code is lower-cased to show that matching ignores case, and activation binds to the
        // existing terminal instead of creating a new one.
        var till = await terminals.ActivateAsync(new ActivateTerminalRequest(second.ActivationCode.ToLowerInvariant(), "PC", "1.0"));
        Assert.Equal(first.TerminalId, till.Terminal.Id);
        Assert.True(await terminals.TouchAsync(first.TerminalId));
    }

    [Fact]
    public async Task A_cashier_gets_the_role_defaults_until_given_custom_permissions_and_none_once_disabled()
    {
        await using var cloud = await Cloud.StartAsync();
        var owner = await cloud.RegisterAsync();
        var users = cloud.Get<UserService>();
        // Without the last argument, a PIN, the cashier is refused; the next call supplies one.
        await Assert.ThrowsAsync<AppException>(() => users.CreateAsync("Ben", "ben@corner.test", UserRole.Cashier, null, null, null));
        await users.CreateAsync("Ben", "BEN@corner.test", UserRole.Cashier, null, null, "1357");
        // Emails are compared without case, so this clashes with the stored entry, which the list
        // then shows in lower case.
        await Assert.ThrowsAsync<AppException>(() => users.CreateAsync("Ben 2", "ben@corner.test", UserRole.Cashier, null, null, "2468"));
        var ben = (await users.ListAsync()).Single(u => u.Email == "ben@corner.test");
        Assert.True(ben.HasPin);

        cloud.Context.UserId = ben.Id;
        Assert.True(await cloud.Get<PermissionService>().HasAsync(Permission.Sell));
        Assert.Equal(403, (await Assert.ThrowsAsync<AppException>(() => cloud.Get<PermissionService>().RequireAsync(Permission.ApproveVoid))).StatusCode);

        cloud.Context.UserId = owner.UserId;
        var edit = (await users.GetAsync(ben.Id))!;
        edit.CustomPermissions = true;
        edit.Permissions = [Permission.Sell, Permission.ApproveVoid];
        await users.UpdateAsync(edit);
        cloud.Context.UserId = ben.Id;
        // The custom permission names come back in alphabetical order.
        Assert.Equal(["ApproveVoid", "Sell"], await cloud.Get<PermissionService>().NamesAsync());

        cloud.Context.UserId = owner.UserId;
        await users.SetActiveAsync(ben.Id, false);
        cloud.Context.UserId = ben.Id;
        // A disabled user has no permissions, even though custom ones are still set.
        Assert.Equal(Permission.None, await cloud.Get<PermissionService>().CurrentAsync());
    }

    [Fact]
    public async Task Settings_keep_the_licensed_features_and_the_business_clock_and_refuse_a_bad_time_zone()
    {
        await using var cloud = await Cloud.StartAsync();
        var owner = await cloud.RegisterAsync();
        var settings = cloud.Get<SettingsService>();
        // The currency is passed with spaces and in lower case, and it is stored trimmed and
        // upper-cased as USD.
        await settings.SaveAsync("Corner Store", IndustryPack.Retail, FeatureFlags.Loyalty | FeatureFlags.BranchTransfers, true, " usd ", "Thanks");
        Assert.Equal(("Corner Store", "USD"), ((await settings.GetAsync()).Name, (await settings.GetAsync()).CurrencyCode));
        var provider = cloud.Get<TenantSettingsProvider>();
        Assert.True(await provider.HasAsync(FeatureFlags.Loyalty));
        Assert.False(await provider.HasAsync(FeatureFlags.BranchTransfers));   // not on the Starter plan

        await Assert.ThrowsAsync<AppException>(() => settings.SaveTimeZoneAsync("+25:00"));
        await settings.SaveTimeZoneAsync("+05:30");
        // An offset of +05:30 is 5 × 60 + 30 = 330 minutes.
        Assert.Equal(330, await TenantClock.MinutesAsync(cloud.Get<IAppDbContext>(), owner.TenantId, cloud.Clock.UtcNow));
    }

    [Fact]
    public async Task A_manager_approves_a_cashiers_void_with_their_own_PIN_but_nobody_approves_their_own()
    {
        await using var cloud = await Cloud.StartAsync();
        await cloud.RegisterAsync();
        var users = cloud.Get<UserService>();
        await users.CreateAsync("Mia", "mia@corner.test", UserRole.Manager, null, null, "2468");
        await users.CreateAsync("Ben", "ben@corner.test", UserRole.Cashier, null, null, "1357");
        var all = await users.ListAsync();
        var (mia, ben) = (all.Single(u => u.FullName == "Mia").Id, all.Single(u => u.FullName == "Ben").Id);

        cloud.Context.UserId = ben;
        var overrides = cloud.Get<OverrideAuthorizationService>();
        // Only Mia appears as an approver, not the owner or Ben.
        Assert.Equal(["Mia"], (await overrides.ApproversAsync()).Select(a => a.Name));
        Assert.Null(await overrides.TryAuthorizeAsync(mia, "0000", Permission.ApproveVoid));
        // Ben's own correct PIN still gives no approval.
        Assert.Null(await overrides.TryAuthorizeAsync(ben, "1357", Permission.ApproveVoid));
        Assert.Equal(mia, (await overrides.TryAuthorizeAsync(mia, "2468", Permission.ApproveVoid))?.Id);
        cloud.Context.UserId = mia;
        // Once Mia is the current user, her own correct PIN is refused, so nobody approves their
        // own request.
        Assert.Null(await overrides.TryAuthorizeAsync(mia, "2468", Permission.ApproveVoid));
    }
}
