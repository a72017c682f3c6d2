/*
 * Runs the till's counter API against a SyncedTill where the cashier is logged in and a shift is
 * open. Each call goes through ApiAsync, which returns the envelope's data and message, so a
 * refusal shows up as a message string. The tests cover returns with manager approval, the counter
 * tools and reports, split and credit payments with wastage, and a restaurant's kitchen tickets
 * and price override. Stock is checked at the end by summing the till's own StockBalances rows.
 */
using System.Net;
using System.Net.Http.Json;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.PosUi.Controllers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class TillCounterTests
{
    /// <summary>
    /// Builds a one-line sale paid fully in cash, with a new time-ordered Guid for each call. Tests
    /// change payments, lines or customer with `with`.
    /// </summary>
    static CheckoutRequest Sell(Guid product, decimal qty, decimal cash) =>
        new(Guid.CreateVersion7(), SaleKind.Sale, null, OrderType.Sale, null, null, null, null, null, null,
            [new CheckoutLineRequest(product, qty, null)], [new CheckoutPaymentRequest(PaymentMethod.Cash, cash, null)]);

    /// <summary>
    /// Logs in the cashier with PIN 1111 and opens a shift with 20, ignoring the response. Every
    /// counter test starts from this state.
    /// </summary>
    static async Task<SyncedTill> OpenShopAsync(IndustryPack pack = IndustryPack.Retail)
    {
        var shop = await SyncedTill.StartAsync(pack);
        await shop.Till.LoginAsync(shop.Cashier, "1111");
        await shop.ApiAsync<ShiftDto>(HttpMethod.Post, "/api/pos/shift/open", new OpenShiftRequest(20));
        return shop;
    }

    [Fact]
    public async Task A_sale_is_found_by_its_number_and_returned_and_a_manager_pin_is_checked()
    {
        await using var shop = await OpenShopAsync();
        // Two green teas at 3.50 come to 7, paid with 7 cash.
        var (sale, _) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", Sell(shop.Tea, 2, 7));

        // The manager created on the cloud and pulled to the till is expected among the approvers.
        var (managers, _) = await shop.ApiAsync<IReadOnlyList<ApproverDto>>(HttpMethod.Get, "/api/pos/override/managers");
        Assert.Contains(managers!, m => m.UserId == shop.Manager);
        // PIN 0000 is not the manager's, so the refusal message starts with "Wrong PIN". PIN 2222
        // returns the manager as approver.
        var (_, refused) = await shop.ApiAsync<ApproverDto>(HttpMethod.Post, "/api/pos/override/verify", new PosApiController.OverrideCheck(shop.Manager, "0000"));
        Assert.StartsWith("Wrong PIN", refused);
        var (approver, _) = await shop.ApiAsync<ApproverDto>(HttpMethod.Post, "/api/pos/override/verify", new PosApiController.OverrideCheck(shop.Manager, "2222"));
        Assert.Equal(shop.Manager, approver!.UserId);

        // Looks the sale up by its document number. Its single line still has both units
        // returnable.
        var (returnable, _) = await shop.ApiAsync<ReturnableSaleDto>(HttpMethod.Get, "/api/pos/returns/" + sale!.DocumentNo);
        var line = Assert.Single(returnable!.Lines);
        Assert.Equal(2, line.ReturnableQty);
        // The same line twice asks to return 2 + 2 = 4 units, with 14 = 4 × 3.50 refunded. Only 2
        // were sold, so the till refuses with "left to return".
        var again = new CheckoutLineRequest(shop.Tea, 2, line.UnitPrice, ReturnOfLineId: line.LineId);
        var (_, overReturn) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout",
            new CheckoutRequest(Guid.CreateVersion7(), SaleKind.Return, sale.SaleId, OrderType.Sale, null, null, null, null, null, null,
                [again, again], [new CheckoutPaymentRequest(PaymentMethod.Cash, 14m, null)], ReturnReason: "spilt", OverridePin: "2222"));
        Assert.Contains("left to return", overReturn);
        // A return of 1 unit at the original unit price refunds 3.50. It carries a reason and the
        // manager PIN.
        var (refund, message) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout",
            new CheckoutRequest(Guid.CreateVersion7(), SaleKind.Return, sale.SaleId, OrderType.Sale, null, null, null, null, null, null,
                [new CheckoutLineRequest(shop.Tea, 1, line.UnitPrice, ReturnOfLineId: line.LineId)], [new CheckoutPaymentRequest(PaymentMethod.Cash, 3.50m, null)],
                ReturnReason: "spilt", OverridePin: "2222"));
        Assert.True(refund is not null, message);
        using var scope = shop.Till.App.Services.CreateScope();
        // Stock is 10 at the start, less the 2 sold, plus the 1 returned, which gives 9 across all
        // balance rows for the product.
        Assert.Equal(9, await scope.ServiceProvider.GetRequiredService<AppDbContext>().StockBalances.Where(b => b.ProductId == shop.Tea).SumAsync(b => b.OnHand));
    }

    [Fact]
    public async Task The_counter_tools_answer_from_the_till()
    {
        await using var shop = await OpenShopAsync();

        var (context, _) = await shop.ApiAsync<PosContextDto>(HttpMethod.Get, "/api/pos/context");
        Assert.NotNull(context);
        // Adds a dining table straight to the till's database. SingleAsync relies on the till
        // holding exactly one branch, whose tenant and id the table takes.
        var dining = new TelsaTia.Domain.Tenancy.DiningTable { Name = "T1", Area = "Door", Seats = 2 };
        using (var tableScope = shop.Till.App.Services.CreateScope())
        {
            var db = tableScope.ServiceProvider.GetRequiredService<AppDbContext>();
            (dining.TenantId, dining.BranchId) = await db.Branches.Select(b => ValueTuple.Create(b.TenantId, b.Id)).SingleAsync();
            db.DiningTables.Add(dining);
            await db.SaveChangesAsync();
        }
        // A held order tied to the table marks that table occupied. After the held order is
        // deleted, the held list is empty again.
        var (held, _) = await shop.ApiAsync<HeldOrderDto>(HttpMethod.Post, "/api/pos/held", new SaveHeldOrderRequest(null, "Table by the door", dining.Id, "[]"));
        Assert.Single((await shop.ApiAsync<IReadOnlyList<HeldOrderDto>>(HttpMethod.Get, "/api/pos/held")).Data!);
        Assert.True(Assert.Single((await shop.ApiAsync<IReadOnlyList<TableDto>>(HttpMethod.Get, "/api/pos/tables")).Data!).Occupied);
        await shop.ApiAsync<bool>(HttpMethod.Delete, "/api/pos/held/" + held!.Id);
        Assert.Empty((await shop.ApiAsync<IReadOnlyList<HeldOrderDto>>(HttpMethod.Get, "/api/pos/held")).Data!);

        // The search for "Dina" is expected to return one customer.
        await shop.ApiAsync<CustomerDto>(HttpMethod.Post, "/api/pos/customers", new QuickCustomerRequest("Dina", "0771234567", "dina@mail.test"));
        Assert.Single((await shop.ApiAsync<IReadOnlyList<CustomerDto>>(HttpMethod.Get, "/api/pos/customers?q=Dina")).Data!);
        // The loyalty and price lookups use the customer pulled from the cloud. If either is null,
        // its message becomes the failure text.
        var (loyalty, loyaltyWhy) = await shop.ApiAsync<LoyaltyDto>(HttpMethod.Get, $"/api/pos/customers/{shop.Account}/loyalty");
        Assert.True(loyalty is not null, loyaltyWhy);
        var (prices, pricesWhy) = await shop.ApiAsync<Dictionary<Guid, decimal>>(HttpMethod.Get, $"/api/pos/customers/{shop.Account}/prices?productIds={shop.Tea}");
        Assert.True(prices is not null, pricesWhy);

        // A cash-in of 50 is expected to change the drawer by 50.
        var (cashIn, _) = await shop.ApiAsync<PosCashResultDto>(HttpMethod.Post, "/api/pos/cash", new PosCashRequest(CashMovementType.CashIn, 50, null, null, null, "float"));
        Assert.Equal(50, cashIn!.DrawerEffect);
        // An expense with no category is refused with this exact message.
        var (_, noCategory) = await shop.ApiAsync<PosCashResultDto>(HttpMethod.Post, "/api/pos/cash", new PosCashRequest(CashMovementType.Expense, 5, null, null, null, null));
        Assert.Equal("Choose an expense category.", noCategory);

        // A retail shop on the Starter trial has no kitchen display, and the till says so.
        var (_, noKitchen) = await shop.ApiAsync<IReadOnlyList<string>>(HttpMethod.Post, "/api/pos/kitchen/fire",
            new[] { new KitchenFireRequest("Bar", "Table 1", null, null, [new KitchenFireLine("Green tea", 2, null)]) });
        Assert.Equal("The kitchen display is switched off for this business.", noKitchen);

        // The client-error report is expected to leave at least one ErrorLogs row, which the last
        // check of this test looks for.
        await shop.ApiAsync<string>(HttpMethod.Post, "/api/pos/client-error", new PosClientErrorRequest("x is undefined", "at pos.js:1", "/Pos"));
        var (reports, _) = await shop.ApiAsync<IReadOnlyList<ReportInfoDto>>(HttpMethod.Get, "/api/pos/reports");
        foreach (var r in reports!)
        {
            // The last Z report needs a closed shift; this till's first shift is still open.
            var (table, why) = await shop.ApiAsync<ReportTable>(HttpMethod.Get, "/api/pos/reports/" + r.Key);
            Assert.True(table is not null || why == "No shift has been closed on this till yet.", r.Key + ": " + why);
        }
        // Posts the first report's table to the hardware endpoint, serialised with the same JSON
        // options, and expects 200.
        var x = (await shop.ApiAsync<ReportTable>(HttpMethod.Get, "/api/pos/reports/" + reports[0].Key)).Data!;
        Assert.Equal(HttpStatusCode.OK, (await shop.Till.Http.PostAsJsonAsync("/hw/report", x, JsonDefaults.Options)).StatusCode);
        using var scope = shop.Till.App.Services.CreateScope();
        Assert.True(await scope.ServiceProvider.GetRequiredService<AppDbContext>().ErrorLogs.AnyAsync());
    }

    [Fact]
    public async Task Card_and_cash_split_a_bill_a_manager_sells_on_account_within_the_credit_limit_and_records_wastage()
    {
        await using var shop = await OpenShopAsync();
        var (preview, _) = await shop.ApiAsync<IReadOnlyList<DiscountPreviewLineResult>>(HttpMethod.Post, "/api/pos/discounts/preview",
            new DiscountPreviewRequest(null, [new DiscountPreviewLine(shop.Tea, 2, 3.5m, 0)]));
        Assert.All(preview!, l => Assert.Equal(0, l.Discount));   // no discount rules in this shop

        // Two teas come to 7.00, split as 5 on card and 2 in cash, so the cash passed to Sell is
        // replaced with 0.
        var split = Sell(shop.Tea, 2, 0) with { Payments = [new(PaymentMethod.Card, 5, "visa"), new(PaymentMethod.Cash, 2, null)] };
        var (sale, why) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", split);
        Assert.True(sale is not null, why);
        Assert.Equal(2, sale.Receipt.Payments.Count);

        // The cashier is still logged in, so a credit sale to a newly made customer is refused for
        // lack of the Sell On Credit permission.
        var (dina, _) = await shop.ApiAsync<CustomerDto>(HttpMethod.Post, "/api/pos/customers", new QuickCustomerRequest("Dina", "0771234567", "dina@mail.test"));
        var onCredit = Sell(shop.Tea, 1, 0) with { CustomerId = dina!.Id, Payments = [new(PaymentMethod.Credit, 3.5m, null)] };
        var (_, creditWhy) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", onCredit);
        Assert.Equal("You do not have permission: Sell On Credit. Ask a manager.", creditWhy);

        // Writes off one tea as wastage. The cashier gets only a message back, and the same
        // request succeeds once the manager is logged in.
        var waste = new StockAdjustmentRequest(Guid.Empty, TelsaTia.Domain.Inventory.AdjustmentReason.Wastage, null, "dropped", [new StockAdjustmentLineRequest(shop.Tea, 1, 0)]);
        Assert.NotNull((await shop.ApiAsync<string>(HttpMethod.Post, "/api/pos/wastage", waste)).Message);
        await shop.Till.Http.GetAsync("/logout");
        await shop.Till.LoginAsync(shop.Manager, "2222");
        var (doc, wasteWhy) = await shop.ApiAsync<string>(HttpMethod.Post, "/api/pos/wastage", waste);
        Assert.True(doc is not null, wasteWhy);
        // The manager's credit sale of 3.50 goes to the pulled account, whose limit is 100.
        var onAccount = Sell(shop.Tea, 1, 0) with { CustomerId = shop.Account, Payments = [new(PaymentMethod.Credit, 3.5m, null)] };
        var (account, accountWhy) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", onAccount);
        Assert.True(account is not null, accountWhy);
        var (credit, _) = await shop.ApiAsync<CustomerCreditDto>(HttpMethod.Get, $"/api/pos/customers/{shop.Account}/credit");
        Assert.False(credit!.Known);   // the till leaves the account balance to the cloud
        using var scope = shop.Till.App.Services.CreateScope();
        // Stock is 10, less 2 (split sale), less 1 (manager's wastage), less 1 (account sale),
        // which gives 6. The refused cashier sale and cashier wastage move nothing.
        Assert.Equal(6, await scope.ServiceProvider.GetRequiredService<AppDbContext>().StockBalances.Where(b => b.ProductId == shop.Tea).SumAsync(b => b.OnHand));
    }

    [Fact]
    public async Task A_restaurant_fires_a_kitchen_ticket_sees_it_on_its_station_marks_it_ready_and_prints_it_and_a_manager_approves_the_bills_prices()
    {
        // The restaurant pack is used so the kitchen display is on, unlike the retail shop above.
        await using var shop = await OpenShopAsync(IndustryPack.Restaurant);
        var (fired, why) = await shop.ApiAsync<IReadOnlyList<string>>(HttpMethod.Post, "/api/pos/kitchen/fire",
            new[] { new KitchenFireRequest("Bar", "Table 1", null, null, [new KitchenFireLine("Green tea", 2, null)]) });
        // The fire call is expected to return a list with exactly one entry. The Bar station then
        // shows a single ticket.
        Assert.True(fired is { Count: 1 }, why);
        var (tickets, _) = await shop.ApiAsync<IReadOnlyList<TelsaTia.Application.Sales.KitchenTicketDto>>(HttpMethod.Get, "/api/pos/kitchen/tickets?station=Bar");
        var ticket = Assert.Single(tickets!);
        // A null message means the till accepted the change to Ready.
        var (_, backwards) = await shop.ApiAsync<bool>(HttpMethod.Post, $"/api/pos/kitchen/{ticket.Id}/status", new PosApiController.KitchenStatusChange(KitchenStatus.Ready));
        Assert.Null(backwards);
        Assert.Contains("Bar", (await shop.ApiAsync<IReadOnlyList<string>>(HttpMethod.Get, "/api/pos/kitchen/stations")).Data!);
        using var printer = new TestPrinter();
        // Points the kitchen printer at the loopback TestPrinter while the till is running. The
        // ticket posted next must reach it, with "Green tea" in the job text.
        shop.Till.App.Services.GetRequiredService<TelsaTia.Agent.AgentConfigStore>().Update(c => c.KitchenPrinter =
            new() { Mode = TelsaTia.Agent.Hardware.PrinterMode.Network, Host = "127.0.0.1", Port = printer.Port });
        var kot = new TelsaTia.Contracts.KitchenTicketDto("Bar", "Table 1", "Cara", DateTime.UtcNow, [new TelsaTia.Contracts.KitchenTicketLine("Green tea", 2, null)]);
        Assert.Equal(HttpStatusCode.OK, (await shop.Till.Http.PostAsJsonAsync("/hw/kot", kot, JsonDefaults.Options)).StatusCode);
        Assert.Contains("Green tea", await printer.Job.WaitAsync(TimeSpan.FromSeconds(10)));

        // The bill as the screen sends it: a price typed over the list price, a line discount and a
        // bill discount. The cashier may not override a price nor discount the bill, so the till
        // refuses; the manager's approval sends the same checkout again.
        var bill = Sell(shop.Tea, 2, 5.58m) with { Lines = [new CheckoutLineRequest(shop.Tea, 2, 3.20m, 0.20m)], BillDiscountPercent = 10 };
        // 5.58 is 2 × 3.20 = 6.40, less the 0.20 line discount = 6.20, less the 10% bill discount
        // = 5.58. The cashier is refused with a message that starts with the Override Price
        // permission.
        var (_, refused) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", bill);
        Assert.StartsWith("You do not have permission: Override Price.", refused);
        // The same bill sent again with the manager's id and PIN is accepted at 5.58. The sale
        // records the manager's full name as its approver.
        var (paid, paidWhy) = await shop.ApiAsync<CheckoutResult>(HttpMethod.Post, "/api/pos/checkout", bill with { OverrideUserId = shop.Manager, OverridePin = "2222" });
        Assert.True(paid is not null, paidWhy);
        Assert.Equal(5.58m, paid.Receipt.GrandTotal);
        using var scope = shop.Till.App.Services.CreateScope();
        Assert.Equal("Max Manager", (await scope.ServiceProvider.GetRequiredService<AppDbContext>().Sales.SingleAsync(s => s.Id == paid.SaleId)).AuthorizedByName);
    }
}
