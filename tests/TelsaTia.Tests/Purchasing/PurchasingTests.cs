/*
 * Runs the purchasing services end to end on the shop from StockTests. A supplier is saved and
 * found again by search. A goods receipt then adds stock and a payable, a purchase return takes
 * part of both back, and a supplier payment clears the rest. The last receipt checks that a bill
 * discount spread over its lines adds back up to the header.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Masters;
using TelsaTia.Application.Purchasing;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using TelsaTia.Tests.Inventory;

namespace TelsaTia.Tests.Purchasing;

public class PurchasingTests
{
    [Fact]
    public async Task Goods_received_on_credit_are_owed_until_a_return_and_a_payment_settle_them()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var supplier = await cloud.Get<SupplierService>().SaveAsync(new SupplierEdit { Name = "Leaf Traders", PaymentTermsDays = 30 });
        // The search on part of the name must return exactly one row, and it must be the supplier
        // just saved.
        Assert.Equal(supplier, Assert.Single((await cloud.Get<SupplierService>().ListAsync("leaf", false, 1)).Items).Id);
        var today = cloud.Clock.Today;

        // The line receives 10 units at a cost of 2, so 20 is owed, and on hand rises by 10 to 20.
        var grn = await cloud.Get<GoodsReceiptService>().CreateAsync(new GrnRequest(main, supplier, null, "LT-1", today, today, null,
            null, null, 0, 0, PriceUpdateMode.KeepExisting, 0, PaymentMethod.Cash, null, [new GrnLineInput(tea, 10, 0, 2, 0)]));
        Assert.Equal(20, await StockTests.OnHandAsync(cloud, main, tea));
        var payables = cloud.Get<PayablesService>();
        Assert.Equal(20, await payables.BalanceAsync(supplier));

        await cloud.Get<PurchaseReturnService>().CreateAsync(new PurchaseReturnRequest(main, supplier, grn.Id, today, "damaged",
            [new PurchaseReturnLineInput(tea, 2)]));
        Assert.Equal(18, await StockTests.OnHandAsync(cloud, main, tea));
        // Returning 2 units at the cost of 2 takes 4 off the debt, leaving 20 − 4 = 16, while
        // stock drops by the 2 units.
        Assert.Equal(16, await payables.BalanceAsync(supplier));
        // The aging list holds one row for this single supplier, and it carries the same 16.
        Assert.Equal(16, Assert.Single(await payables.AgingAsync()).Balance);

        // A payment made by the on-account method is refused, so nothing is settled by it and the
        // balance stays 16.
        await Assert.ThrowsAsync<AppException>(() => payables.PayAsync(new SupplierPaymentRequest(supplier, main, today, PaymentMethod.Credit, 16, null, null, null, true, null)));
        await payables.PayAsync(new SupplierPaymentRequest(supplier, main, today, PaymentMethod.Cash, 16, null, null, null, true, null));
        Assert.Equal(0, await payables.BalanceAsync(supplier));
        // Once the cash payment of 16 is applied, both the supplier balance and what is
        // outstanding on this receipt come to zero.
        Assert.Equal(0, await payables.GrnOutstandingAsync(supplier, grn.Id));

        // A bill discount of 0.01 over three lines of 1.00 rounds to nothing per line; the last
        // paid line takes it, not the free line after it, so the lines add up to the header.
        var free = await cloud.Get<GoodsReceiptService>().CreateAsync(new GrnRequest(main, supplier, null, "LT-2", today, today, null,
            null, 0.01m, 0, 0, PriceUpdateMode.KeepExisting, 2.99m, PaymentMethod.Cash, null,
            [new GrnLineInput(tea, 1, 0, 1, 0), new GrnLineInput(tea, 1, 0, 1, 0), new GrnLineInput(tea, 1, 0, 1, 0), new GrnLineInput(tea, 0, 1, 1, 0)]));
        Assert.Equal(0.01m, free.Lines.Sum(l => l.BillDiscount));
    }
}
