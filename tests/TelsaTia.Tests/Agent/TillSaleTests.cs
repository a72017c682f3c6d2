/*
 * Drives a cloud-synced till end to end through its POS HTTP API: sign-in, shift, scanning,
 * checkout and sync pulls. Each test starts its own SyncedTill, which exposes the cloud services,
 * the till app and a signed-in API helper. ApiAsync returns both the typed data and the error
 * message, so refusals are asserted as exact text. Cloud-side changes only reach the till after
 * PullAsync, so tests change the cloud first and then pull before they scan or sell.
 */
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Licensing;
using TelsaTia.Application.Masters;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Sync;
using TelsaTia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class TillSaleTests
{
    /// <summary>
    /// Builds a plain sale of one line with a fresh version-7 id and the given payments, leaving
    /// every optional field null; tests change it with a with-expression, for example to empty its
    /// lines.
    /// </summary>
    static CheckoutRequest Sale(Guid product, decimal qty, params CheckoutPaymentRequest[] pay) =>
        new(Guid.CreateVersion7(), SaleKind.Sale, null, OrderType.Sale, null, null, null, null, null, null,
            [new CheckoutLineRequest(product, qty, null)], pay);

    [Fact]
    public async Task A_synced_cashier_signs_in_opens_a_shift_scans_and_sells_for_cash_and_closes_with_the_expected_cash()
    {
        await using var shop = await SyncedTill.StartAsync();
        // A successful PIN sign-in answers with a redirect, so the Location header rather than the
        // body shows that the cashier reached the POS.
        Assert.Equal("/Pos", (await shop.Till.LoginAsync(shop.Cashier, "1111")).Headers.Location?.OriginalString);

        // Checkout is refused until a shift is open; the shift opened next starts with a cash
        // float of 20.
        var (_, noShift) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", Sale(shop.Tea, 1, new CheckoutPaymentRequest(PaymentMethod.Cash, 5, null)));
        Assert.Equal("Open a shift before selling.", noShift);
        await shop.ApiAsync<ShiftDto>(HttpMethod.Post, "/api/pos/shift/open", new OpenShiftRequest(20));
        var (scanned, _) = await shop.ApiAsync<ProductLookupDto>(HttpMethod.Get, "/api/pos/products/scan/4001");
        Assert.Equal(shop.Tea, scanned!.Id);

        var (_, empty) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", Sale(shop.Tea, 1) with { Lines = [] });
        Assert.Equal("The cart is empty.", empty);
        // Two teas at 3.50 come to 7.00, and paying 10 in cash leaves 3.00 change.
        var (sale, _) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", Sale(shop.Tea, 2, new CheckoutPaymentRequest(PaymentMethod.Cash, 10, null)));
        Assert.Equal((7.00m, 3.00m), (sale!.GrandTotal, sale.ChangeDue));
        Assert.False(string.IsNullOrEmpty(sale.DocumentNo));

        using (var scope = shop.Till.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The till's own database is read through a fresh scope; summed over all balance rows,
            // the two teas sold should leave 8 on hand.
            Assert.Equal(8, await db.StockBalances.Where(b => b.ProductId == shop.Tea).SumAsync(b => b.OnHand));
            // The sale is queued in the outbox as a pending "sale.completed" message keyed by the
            // sale id, waiting for the next push.
            Assert.True(await db.OutboxMessages.AnyAsync(m => m.Type == "sale.completed" && m.AggregateId == sale.SaleId && m.Status == OutboxStatus.Pending));
        }
        // The counted cash of 27 is the opening float of 20 plus the 7.00 cash sale.
        var (closed, _) = await shop.ApiAsync<ShiftDto>(HttpMethod.Post, "/api/pos/shift/close", new CloseShiftRequest(27));
        Assert.Equal(ShiftStatus.Closed, closed!.Status);
    }

    [Fact]
    public async Task A_scale_layout_made_in_the_cloud_reaches_the_till_on_the_next_pull_and_its_sticker_scans_as_a_weight()
    {
        // The Grocery pack is passed at start-up, and the test goes on to use a scale barcode
        // profile.
        await using var shop = await SyncedTill.StartAsync(IndustryPack.Grocery);
        await shop.Cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "12345", Name = "Cheddar", SellingPrice = 20 });
        await shop.Cloud.Get<ScaleBarcodeProfileService>().SaveAsync(new ScaleBarcodeProfileEdit
            { Name = "Deli", Prefix = "2", PluStart = 1, PluLength = 5, ValueStart = 7, ValueLength = 5, ValueKind = ScaleBarcodeValueKind.Weight, ValueDecimals = 3 });
        // The product and profile exist only in the cloud until this pull copies them to the till.
        await shop.PullAsync();
        await shop.Till.LoginAsync(shop.Cashier, "1111");

        // Read by the Deli profile: prefix "2", then the five digits from index 1 ("12345") give
        // Cheddar's SKU, and the five from index 7 ("01250") with three decimals give 1.250.
        var (scanned, _) = await shop.ApiAsync<ProductLookupDto>(HttpMethod.Get, "/api/pos/products/scan/2123450012500");
        Assert.Equal(("Cheddar", 1.25m), (scanned!.Name, scanned.ScannedQuantity));
    }

    [Fact]
    public async Task A_shop_suspended_in_the_cloud_stops_selling_at_the_till_after_a_sync_and_sells_again_once_reactivated()
    {
        await using var shop = await SyncedTill.StartAsync();
        await shop.Till.LoginAsync(shop.Cashier, "1111");
        await shop.ApiAsync<ShiftDto>(HttpMethod.Post, "/api/pos/shift/open", new OpenShiftRequest(20));
        var licences = shop.Cloud.Get<LicenseIssuer>();

        // Suspension is set on the cloud licence for the tenant; the till refuses to sell only
        // after the pull below brings the new status down.
        await licences.SetStatusAsync(shop.Cloud.Context.TenantId, LicenseStatus.Suspended, "Unpaid");
        await shop.PullAsync();
        var (_, refused) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", Sale(shop.Tea, 1, new CheckoutPaymentRequest(PaymentMethod.Cash, 5, null)));
        Assert.Equal("This account is suspended. Please contact support to start selling again.", refused);

        await licences.SetStatusAsync(shop.Cloud.Context.TenantId, LicenseStatus.Active, null);
        await shop.PullAsync();
        var (sale, _) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", Sale(shop.Tea, 1, new CheckoutPaymentRequest(PaymentMethod.Cash, 5, null)));
        // Once reactivated and pulled again, one tea sells at its price of 3.50.
        Assert.Equal(3.50m, sale!.GrandTotal);
    }
}
