/*
 * Covers the platform side of licences and packages. One test moves a trial to the yearly Pro
 * plan, which allows a second branch until a two-branch cap is set, and then suspends the licence
 * so that selling is refused. It also shows that no licence key can be issued or listed without a
 * signing key. The other test adds a package that leads the sign-up list, generates its missing
 * USD price row, formats its price in its own currency, and picks a currency from a country code.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Licensing;

namespace TelsaTia.Tests.Accounts;

public class PlatformLicenceTests
{
    [Fact]
    public async Task The_platform_moves_a_trial_to_a_plan_caps_it_suspends_it_and_cannot_sign_keys_without_a_signing_key()
    {
        await using var cloud = await Cloud.StartAsync();
        var owner = await cloud.RegisterAsync();
        var issuer = cloud.Get<LicenseIssuer>();

        var pro = await issuer.ChangePlanAsync(owner.TenantId, (await cloud.Get<PackageService>().ByCodeAsync("pro"))!, BillingPeriod.Yearly, null);
        Assert.Equal((LicenseStatus.Active, "PRO"), (pro.Status, pro.PackageCode));
        // A yearly plan ends more than eleven months after the test clock's current time.
        Assert.True(pro.EndsAtUtc > cloud.Clock.UtcNow.AddMonths(11));
        await cloud.Get<BranchService>().CreateAsync("DT1", "Downtown", null, null);

        // The first limit caps branches at two; the main branch and DT1 already fill it, so DT2
        // below is refused.
        await issuer.SetLimitsAsync(owner.TenantId, 2, null, null, null, null, "two shops");
        await Assert.ThrowsAsync<AppException>(() => cloud.Get<BranchService>().CreateAsync("DT2", "Uptown", null, null));

        await issuer.SetStatusAsync(owner.TenantId, LicenseStatus.Suspended, "Unpaid");
        var refused = await Assert.ThrowsAsync<AppException>(() => cloud.Get<LicenseService>().RequireCanSellAsync());
        Assert.Contains("suspended", refused.Message);

        var keys = cloud.Get<LicenseIssuerService>();
        Assert.False(keys.CanSign);
        await Assert.ThrowsAsync<DomainException>(() => keys.IssueAsync(new IssueLicenseRequest(
            "Corner Shop", "INST-AAAA-BBBB-CC00", "PRO", 12, 7, null, null, null, null, null, null)));
        Assert.Empty(await keys.ListAsync());
    }

    [Fact]
    public async Task A_new_package_leads_the_sign_up_list_gets_its_regional_price_row_and_shows_its_price_in_its_currency()
    {
        await using var cloud = await Cloud.StartAsync();
        var packages = cloud.Get<PackageService>();
        await packages.SaveAsync(new Package { Code = "kiosk", Name = "Kiosk", PriceMonthly = 999, PriceYearly = 9990, SortOrder = 5 });
        // The code of the seeded STARTER plan, given here in lower case, is refused for a new
        // package.
        await Assert.ThrowsAsync<AppException>(() => packages.SaveAsync(new Package { Code = "starter", Name = "Copy" }));

        // A SortOrder of 5 is enough to put Kiosk ahead of the seeded plans on the sign-up list.
        var kiosk = await packages.DefaultForSignUpAsync();
        Assert.Equal("KIOSK", kiosk!.Code);
        await cloud.Get<PriceBook>().GenerateMissingAsync(["USD"]);
        Assert.Single(cloud.Get<TelsaTia.Infrastructure.Persistence.AppDbContext>().PackagePrices,
            p => p.PackageId == kiosk.Id && p.CurrencyCode == "USD");

        var price = new PriceView(kiosk.CurrencyCode, kiosk.PriceMonthly, kiosk.PriceYearly, true);
        Assert.Equal(("Rs 999", "Rs 9,990"), (price.MonthlyText, price.YearlyText));
        // The country code IN selects INR from the allowed list over LKR, which is given last.
        Assert.Equal("INR", Currencies.Detect(null, null, "IN", null, ["LKR", "INR"], "LKR"));
    }
}
