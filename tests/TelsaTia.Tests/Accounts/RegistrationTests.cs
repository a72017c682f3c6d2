/*
 * Checks that registration refuses a short password. Otherwise it creates the tenant, an
 * upper-cased MAIN branch, an owner user, the default units, two taxes and the default expense
 * categories, and a Starter trial licence that ends more than thirteen days on.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Masters;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure.Persistence;

namespace TelsaTia.Tests.Accounts;

public class RegistrationTests
{
    [Fact]
    public async Task Registering_a_business_creates_its_shop_on_a_trial_and_a_short_password_is_refused()
    {
        await using var cloud = await Cloud.StartAsync();

        // The refused sign-up must leave nothing behind, because the single-row queries below
        // would fail if a second tenant existed.
        var bad = await Assert.ThrowsAsync<AppException>(() => cloud.Get<AccountService>().RegisterAsync(
            new RegisterTenantRequest("Other Shop", IndustryPack.Retail, "Bo", "bo@other.test", "short", "Main")));
        Assert.Contains("8 characters", bad.Message);

        var owner = await cloud.RegisterAsync();
        var db = cloud.Get<AppDbContext>();
        Assert.Equal("Corner Shop", (await db.Tenants.SingleAsync()).Name);
        // The branch is named "Main" at sign-up, and its stored code comes back as MAIN.
        Assert.Equal("MAIN", (await db.Branches.SingleAsync()).Code);
        Assert.Equal(UserRole.Owner, (await db.Users.SingleAsync(u => u.Id == owner.UserId)).Role);
        Assert.Equal(UnitService.Defaults.Length, await db.Units.CountAsync());
        Assert.Equal(2, await db.Taxes.CountAsync());
        Assert.Equal(ExpenseCategoryService.Defaults.Length, await db.ExpenseCategories.CountAsync());
        var licence = await db.TenantLicenses.SingleAsync();
        Assert.Equal((LicenseStatus.Trial, "STARTER"), (licence.Status, licence.PackageCode));
        Assert.True(licence.EndsAtUtc > cloud.Clock.UtcNow.AddDays(13));
    }
}
