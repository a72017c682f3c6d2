/*
 * Checks that a newly registered owner's onboarding list has five steps, with none done and
 * "product" next, and that saving one product marks that step done and moves the next step to
 * "stock".
 */
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;

namespace TelsaTia.Tests.Accounts;

public class OnboardingTests
{
    [Fact]
    public async Task A_new_owner_gets_five_steps_and_adding_a_product_ticks_the_first()
    {
        await using var cloud = await Cloud.StartAsync();
        await cloud.RegisterAsync();

        var fresh = await cloud.Get<OnboardingService>().ForCurrentUserAsync();
        Assert.Equal(5, fresh!.Steps.Count);
        Assert.Equal((0, "product"), (fresh.DoneCount, fresh.Next?.Key));

        await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "TEA1", Name = "Green tea", SellingPrice = 3.50m });
        var after = await cloud.Get<OnboardingService>().ForCurrentUserAsync();
        Assert.Equal((1, "stock"), (after!.DoneCount, after.Next?.Key));
    }
}
