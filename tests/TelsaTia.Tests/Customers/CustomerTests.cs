/*
 * Checks customer pricing and loyalty on a shop from StockTests.ShopWithTeaAsync. Group prices,
 * customer codes and duplicate phones go through the admin services, and prices are resolved per
 * customer, product and branch. Loyalty points are earned by a real invoice raised through
 * BackOfficeTill, then checked against redemption and adjustment limits and the statement.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Masters;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using TelsaTia.Tests.Inventory;
using TelsaTia.Tests.Sales;

namespace TelsaTia.Tests.Customers;

public class CustomerTests
{
    [Fact]
    public async Task A_group_customer_pays_the_groups_fixed_price_or_its_percentage_off_until_the_group_is_deleted()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var milk = await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "MILK", Name = "Milk", SellingPrice = 10 });
        var groups = cloud.Get<CustomerGroupService>();
        // A group that gives a discount off the selling price is refused when no percentage is
        // given.
        await Assert.ThrowsAsync<AppException>(() => groups.SaveAsync(new CustomerGroupEdit { Name = "Trade", Mode = GroupPricing.DiscountOffSelling }));
        // The group uses set prices and also has 10% off. Tea gets a fixed price of 3, and milk,
        // which has no set price, gets 10% off its 10.
        var trade = await groups.SaveAsync(new CustomerGroupEdit { Name = "Trade", Mode = GroupPricing.UsePrices, Percent = 10 });
        await groups.SetPriceAsync(trade, "TEA", 3);

        var customers = cloud.Get<CustomerAdminService>();
        var shop = await customers.SaveAsync(new CustomerEdit { Name = "Kade Stores", Phone = "0771111111", GroupId = trade });
        // A second customer with the same phone is refused, and a quick add with that phone
        // returns the existing customer instead.
        await Assert.ThrowsAsync<AppException>(() => customers.SaveAsync(new CustomerEdit { Name = "Other", Phone = "0771111111" }));
        Assert.Equal("C0001", (await customers.GetAsync(shop))!.Code);
        Assert.Equal(shop, Assert.Single((await customers.ListAsync("kade", false, 1)).Items).Id);
        Assert.Equal(shop, (await cloud.Get<CustomerService>().QuickAddAsync(new QuickCustomerRequest("Kade", "0771111111", ""))).Id);

        var tenant = await cloud.Get<SettingsService>().GetAsync();
        var prices = await cloud.Get<CustomerPricingService>().ResolveAsync(shop, [tea, milk], main, tenant);
        // Tea resolves to its group price of 3, and milk to 10 minus 10%, which is 9.
        Assert.Equal((3m, 9m), (prices[tea], prices[milk]));
        await groups.DeleteAsync(trade);
        // Once the group is deleted, no customer price is resolved, and the map is empty.
        Assert.Empty(await cloud.Get<CustomerPricingService>().ResolveAsync(shop, [tea, milk], main, tenant));
    }

    [Fact]
    public async Task A_sale_earns_points_by_the_shops_rules_a_member_climbs_a_tier_and_cannot_spend_or_remove_more_than_held()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var loyalty = cloud.Get<LoyaltyService>();
        // Rules: one point per unit earned, each point worth 1, no minimum, up to 100% of a bill,
        // Silver from 5 points.
        await loyalty.SaveRulesAsync(earnEvery: 1, pointValue: 1, minRedeem: 0, maxPercent: 100, silverAt: 5, goldAt: 0);
        var dina = await cloud.Get<CustomerService>().QuickAddAsync(new QuickCustomerRequest("Dina", "0772222222", ""));
        await BackOfficeTill.OpenAsync(cloud, main);
        // Two teas at 3.50 make 7.00 and so earn 7 points, which passes the Silver mark of 5.
        await cloud.Get<InvoiceService>().CreateAsync(new InvoiceRequest(main, dina.Id, [new InvoiceLineInput(tea, 2, null, 0)], PaymentMethod.Cash));

        var till = await loyalty.ForTillAsync(dina.Id);
        Assert.Equal((7, "Silver"), (till.Balance, till.Tier));
        var tenant = await cloud.Get<SettingsService>().GetAsync();
        // Redeeming 8 points against a bill of 20 is refused because only 7 are held; 6 are
        // allowed.
        await Assert.ThrowsAsync<AppException>(() => loyalty.ValidateRedeemAsync(dina.Id, 8, 20, tenant));
        Assert.Equal(6, await loyalty.ValidateRedeemAsync(dina.Id, 6, 20, tenant));

        await loyalty.AdjustAsync(dina.Id, -3, "typed twice");
        // After removing 3, only 4 are left, so removing 5 is refused.
        await Assert.ThrowsAsync<AppException>(() => loyalty.AdjustAsync(dina.Id, -5, "too many"));
        var statement = await loyalty.StatementAsync(dina.Id);
        // The tier stays Silver even though the balance of 4 is now under the Silver mark of 5.
        Assert.Equal((4, LoyaltyTier.Silver), (statement.Balance, statement.Tier));
        Assert.Contains(statement.Lines, l => l.Kind == LoyaltyKind.Earn && l.Points == 7 && l.SaleDocumentNo != null);
    }
}
