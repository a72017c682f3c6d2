/*
 * Tests stock movement on a registered Growth trial shop: adjustments by reason, stock takes that
 * post the variance, and transfers between two branches. ShopWithTeaAsync builds the shared
 * starting point of ten green tea at Main, and OnHandAsync reads the stock of one product at one
 * branch. Other test classes reuse both helpers. Each test takes the shop, works through the
 * services, and reads balances and movements back from the database.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Inventory;
using TelsaTia.Contracts;
using TelsaTia.Domain.Inventory;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Accounts;

namespace TelsaTia.Tests.Inventory;

public class StockTests
{
    /// <summary>A shop on the Growth trial with one product, Green tea, and ten of it in stock at Main.</summary>
    internal static async Task<(Cloud cloud, Guid main, Guid tea)> ShopWithTeaAsync()
    {
        var cloud = await Cloud.StartAsync();
        // The Growth trial: stock moves between up to three branches.
        await cloud.RegisterAsync(package: "GROWTH");
        // SingleAsync relies on registration leaving exactly one branch. Setting it on the context
        // makes later services act at Main.
        var main = (await cloud.Get<AppDbContext>().Branches.SingleAsync()).Id;
        cloud.Context.BranchId = main;
        var tea = await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "TEA", Name = "Green tea", CostPrice = 2, SellingPrice = 3.5m });
        // Opening stock of 10 at unit cost 2 is the baseline that every test here counts down
        // from.
        await cloud.Get<StockAdjustmentService>().CreateAsync(new StockAdjustmentRequest(main, AdjustmentReason.OpeningStock, null, null,
            [new StockAdjustmentLineRequest(tea, 10, 2)]));
        return (cloud, main, tea);
    }

    /// <summary>
    /// Sums every balance row for the branch and product pair, so it returns 0 when no row exists
    /// rather than failing.
    /// </summary>
    internal static Task<decimal> OnHandAsync(Cloud cloud, Guid branch, Guid product) =>
        cloud.Get<AppDbContext>().StockBalances.Where(b => b.BranchId == branch && b.ProductId == product).SumAsync(b => b.OnHand);

    [Fact]
    public async Task Adjustments_gain_and_lose_by_their_reason_and_a_count_posts_the_variance()
    {
        var (cloud, main, tea) = await ShopWithTeaAsync();
        await using var _ = cloud;
        var adjust = cloud.Get<StockAdjustmentService>();

        // Damage is a loss reason, so a line quantity of 3, given as a positive number, lowers 10
        // to 7.
        await adjust.CreateAsync(new StockAdjustmentRequest(main, AdjustmentReason.Damage, null, null, [new StockAdjustmentLineRequest(tea, 3, 0)]));
        Assert.Equal(7, await OnHandAsync(cloud, main, tea));
        // An adjustment with an empty line list is refused.
        await Assert.ThrowsAsync<AppException>(() => adjust.CreateAsync(new StockAdjustmentRequest(main, AdjustmentReason.Found, null, null, [])));

        // Counting 5 against 7 on hand posts a variance of -2 and brings the balance to the count.
        var take = await cloud.Get<StockTakeService>().PostAsync(new StockTakeRequest(main, default, "shelf count", [new StockTakeLineRequest(tea, null, 5)]));
        Assert.Equal(-2, Assert.Single(take.Lines).Variance);
        Assert.Equal(5, await OnHandAsync(cloud, main, tea));
        // The movements add up to 10 - 3 - 2 = 5, so the movement history agrees with the balance.
        Assert.Equal(5, await cloud.Get<AppDbContext>().StockMovements.Where(m => m.ProductId == tea).SumAsync(m => m.Quantity));

        // Counted in two places: the two lines together match the five on hand, so nothing moves.
        await cloud.Get<StockTakeService>().PostAsync(new StockTakeRequest(main, default, "two shelves",
            [new StockTakeLineRequest(tea, null, 3), new StockTakeLineRequest(tea, null, 2)]));
        Assert.Equal(5, await OnHandAsync(cloud, main, tea));
    }

    [Fact]
    public async Task A_transfer_moves_stock_out_when_sent_and_in_when_received_and_a_short_receipt_needs_a_reason()
    {
        var (cloud, main, tea) = await ShopWithTeaAsync();
        await using var _ = cloud;
        await cloud.Get<BranchService>().CreateAsync("TWO", "Second", null, null);
        var two = (await cloud.Get<AppDbContext>().Branches.SingleAsync(b => b.Code == "TWO")).Id;
        var transfers = cloud.Get<StockTransferService>();

        // Saving the draft moves nothing. Only SendAsync takes the 4 out of Main, which leaves 6.
        var id = await transfers.SaveDraftAsync(new TransferRequest(null, main, two, cloud.Clock.Today, null, [new TransferLineInput(tea, 4)]));
        await transfers.SendAsync(id);
        Assert.Equal(6, await OnHandAsync(cloud, main, tea));

        var line = (await cloud.Get<AppDbContext>().StockTransfers.Include(t => t.Lines).SingleAsync()).Lines.Single();
        // Receiving 3 of the 4 sent is one short.
        var shortReceipt = new ReceiveTransferRequest(id, cloud.Clock.Today, null, [new ReceiveLineInput(line.Id, 3, null)]);
        // A short receipt without a discrepancy note is refused. The same request with a note goes
        // through, and only the 3 received arrive at the second branch.
        await Assert.ThrowsAsync<AppException>(() => transfers.ReceiveAsync(shortReceipt));
        await transfers.ReceiveAsync(shortReceipt with { DiscrepancyNote = "one broken" });
        Assert.Equal(3, await OnHandAsync(cloud, two, tea));
        Assert.Equal(TransferStatus.Received, (await cloud.Get<AppDbContext>().StockTransfers.SingleAsync()).Status);

        // Two lines of four, each within the six left at Main but eight together, are refused.
        var twice = await transfers.SaveDraftAsync(new TransferRequest(null, main, two, cloud.Clock.Today, null,
            [new TransferLineInput(tea, 4), new TransferLineInput(tea, 4)]));
        // A refused send leaves Main's balance untouched at 6.
        await Assert.ThrowsAsync<AppException>(() => transfers.SendAsync(twice));
        Assert.Equal(6, await OnHandAsync(cloud, main, tea));
    }
}
