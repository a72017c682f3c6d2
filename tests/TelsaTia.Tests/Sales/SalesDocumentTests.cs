/*
 * These tests drive sales features through services resolved from a test cloud seeded with a main
 * branch and a tea product: credit invoices and quotations, day close, till cash movements,
 * discount rules, held orders on tables, kitchen tickets and document numbering. Most of them
 * first open a shift on a browser till, so that sales and cash movements have a shift to land in.
 * Each test disposes its cloud when it ends, and its expected values follow from the seeded tea
 * stock and price.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Masters;
using TelsaTia.Application.Reports;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Inventory;

namespace TelsaTia.Tests.Sales;

public class SalesDocumentTests
{
    [Fact]
    public async Task A_credit_invoice_moves_stock_and_is_owed_until_the_customer_pays_and_a_quotation_converts_to_an_invoice()
    {
        // The assertions below imply the seed: ten tea on hand at 3.50 each.
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var customer = await cloud.Get<CustomerService>().QuickAddAsync(new QuickCustomerRequest("Dina", "0771234567", "dina@mail.test"));
        var invoices = cloud.Get<InvoiceService>();
        // The back office sells through the owner's browser till, in a shift of its own.
        cloud.Context.TerminalId = (await cloud.Get<TerminalService>().EnsureBrowserTerminalAsync(cloud.Context.UserId!.Value, main)).Id;
        await cloud.Get<ShiftService>().OpenAsync(0);

        // A credit sale with no customer is refused, since there is nobody to owe the amount.
        await Assert.ThrowsAsync<AppException>(() => invoices.CreateAsync(new InvoiceRequest(main, null, [new InvoiceLineInput(tea, 1, null, 0)], PaymentMethod.Credit)));
        var invoice = await invoices.CreateAsync(new InvoiceRequest(main, customer.Id, [new InvoiceLineInput(tea, 2, null, 0)], PaymentMethod.Credit));
        // Two tea at the seeded 3.50 each come to 7.00, and stock falls from 10 to 8.
        Assert.Equal(7.00m, invoice.GrandTotal);
        Assert.Equal(8, await StockTests.OnHandAsync(cloud, main, tea));
        var receivables = cloud.Get<ReceivablesService>();
        Assert.Equal(7.00m, await receivables.BalanceAsync(customer.Id));

        // Paying the full 7 in cash clears both the customer's balance and what is still owed on
        // that invoice.
        await receivables.ReceivePaymentAsync(new ReceiptRequest(customer.Id, main, cloud.Clock.Today, PaymentMethod.Cash, 7, null, null, true, null));
        Assert.Equal(0, await receivables.BalanceAsync(customer.Id));
        Assert.Equal(0, await receivables.InvoiceOutstandingAsync(customer.Id, invoice.SaleId));

        var quotations = cloud.Get<QuotationService>();
        // The quoted unit price of 3.00 overrides the seeded 3.50, so three tea convert to a 9.00
        // sale and stock falls from 8 to 5.
        var quote = await quotations.SaveAsync(new QuotationRequest(null, main, customer.Id, cloud.Clock.Today.AddDays(7), null, [new QuotationLineInput(tea, 3, 3.00m, 0)]));
        var sale = await quotations.ConvertAsync(quote, new ConvertQuotationRequest(PaymentMethod.Cash));
        Assert.Equal(9.00m, sale.GrandTotal);
        Assert.Equal(5, await StockTests.OnHandAsync(cloud, main, tea));
        // A quotation converts only once; a second conversion is refused.
        await Assert.ThrowsAsync<AppException>(() => quotations.ConvertAsync(quote, new ConvertQuotationRequest(PaymentMethod.Cash)));
    }

    [Fact]
    public async Task A_day_closes_once_its_shift_is_cashed_up_and_its_cash_is_banked_and_then_takes_no_more_deposits()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        await BackOfficeTill.OpenAsync(cloud, main, openingFloat: 10);
        await cloud.Get<InvoiceService>().CreateAsync(new InvoiceRequest(main, null, [new InvoiceLineInput(tea, 2, null, 0)], PaymentMethod.Cash));
        var days = cloud.Get<DayCloseService>();
        // The day is the local date, found by adding the report offset to the UTC clock, so near
        // midnight it can differ from the UTC date.
        var today = DateOnly.FromDateTime(cloud.Clock.UtcNow + ReportService.LocalOffset);
        Assert.False((await days.GetAsync(main, today)).CanClose);   // the shift is still open

        // The counted 17 equals the 10 float plus the 7 cash sale.
        await cloud.Get<ShiftService>().CloseAsync(17);
        var day = await days.GetAsync(main, today);
        Assert.Equal((7m, 1, 7m), (day.NetSales, day.Bills, day.StillToBank));
        // Closing is refused while the 7 of takings is still unbanked.
        await Assert.ThrowsAsync<AppException>(() => days.CloseAsync(main, today, null));
        var bank = await cloud.Get<BankAccountService>().SaveAsync(new BankAccountEdit { Name = "Current", BankName = "City Bank", AccountNo = "001" });
        await days.AddDepositAsync(main, today, null, bank, 7, "slip 1", null);
        await days.CloseAsync(main, today, null);
        Assert.True((await days.GetAsync(main, today)).Closed?.IsClosed);
        // Once the day is closed, it accepts no further deposits.
        await Assert.ThrowsAsync<AppException>(() => days.AddDepositAsync(main, today, null, bank, 1, null, null));
    }

    [Fact]
    public async Task Cash_paid_out_and_put_in_at_a_till_is_numbered_shown_on_its_cash_report_and_drops_out_when_voided()
    {
        var (cloud, main, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        await BackOfficeTill.OpenAsync(cloud, main, openingFloat: 20);
        var cash = cloud.Get<CashService>();
        var taxi = (await cash.CategoriesAsync()).First().Id;
        // A movement of zero is refused.
        await Assert.ThrowsAsync<AppException>(() => cash.CreateAsync(new CashMovementRequest(CashMovementType.CashIn, 0, null, null, null, null), atTill: true));
        var expense = await cash.CreateAsync(new CashMovementRequest(CashMovementType.Expense, 4, taxi, null, "Taxi", null), atTill: true);
        var change = await cash.CreateAsync(new CashMovementRequest(CashMovementType.CashIn, 10, null, null, null, "coins"), atTill: true);
        // Cash movements at a till share one numbered series per branch and till, counted in
        // creation order.
        Assert.Equal(("CSH-MAIN-W01-000001", "CSH-MAIN-W01-000002"), (expense.DocumentNo, change.DocumentNo));

        var report = await cloud.Get<TillReportService>().RunAsync("cash-drawer");
        // The cash-drawer KPI is the net of the movements, 10 put in less 4 paid out, giving 6.00.
        Assert.Equal((2, "6.00"), (report.Rows.Count, report.Kpis.Single().Value));
        await cash.VoidAsync(expense.Id);
        // After the void, only the 10 cash-in still counts towards the shift.
        Assert.Equal(10, await cash.ShiftEffectAsync(expense.ShiftId!.Value));
    }

    [Fact]
    public async Task A_product_discount_rule_applies_from_its_minimum_quantity_to_the_preview_and_the_sale()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var rules = cloud.Get<DiscountMatrixService>();
        var rule = new DiscountRuleEdit { Name = "Tea deal", Scope = DiscountScope.Product, ProductSku = "TEA", MinQty = 2, Kind = DiscountKind.Percent, Value = 120 };
        // A percent discount over 100 is refused, so the rule is saved only once it is set to 10.
        await Assert.ThrowsAsync<AppException>(() => rules.SaveAsync(rule));
        rule.Value = 10;
        await rules.SaveAsync(rule);

        // One tea is below the minimum quantity of 2, so no discount applies.
        Assert.Equal(0, (await rules.PreviewAsync(new DiscountPreviewRequest(null, [new DiscountPreviewLine(tea, 1, 3.5m, 0)]))).Sum(l => l.Discount));
        // Two tea at 3.5 make 7.00, and 10 percent of that is 0.70.
        Assert.Equal(0.70m, (await rules.PreviewAsync(new DiscountPreviewRequest(null, [new DiscountPreviewLine(tea, 2, 3.5m, 0)]))).Single().Discount);
        await BackOfficeTill.OpenAsync(cloud, main);
        var sale = await cloud.Get<InvoiceService>().CreateAsync(new InvoiceRequest(main, null, [new InvoiceLineInput(tea, 2, null, 0)], PaymentMethod.Cash));
        // The sale takes the same rule, 7.00 less 0.70, and its line records which rule applied.
        Assert.Equal(6.30m, sale.GrandTotal);
        Assert.Equal("Tea deal", (await cloud.Get<AppDbContext>().SaleLines.SingleAsync()).DiscountRuleName);
    }

    [Fact]
    public async Task An_order_held_on_a_table_keeps_it_occupied_is_replaced_when_held_again_and_frees_it_when_dropped()
    {
        var (cloud, main, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        await cloud.Get<BranchService>().AddTableAsync(main, "T1", "Patio", 0);
        var table = Assert.Single(await cloud.Get<HeldOrderService>().TablesAsync());
        // Although the table was added with 0 seats, it lists with 4, and it starts unoccupied.
        Assert.Equal((4, false), (table.Seats, table.Occupied));

        var held = cloud.Get<HeldOrderService>();
        await held.SaveAsync(new SaveHeldOrderRequest(null, "Table 1", table.Id, "[1]"));
        // Holding again on the same table replaces the earlier order, so one order remains,
        // carrying the newer cart.
        var again = await held.SaveAsync(new SaveHeldOrderRequest(null, "Table 1", table.Id, "[1,2]"));
        Assert.Equal("[1,2]", Assert.Single(await held.ListAsync()).CartJson);
        Assert.True(Assert.Single(await held.TablesAsync()).Occupied);
        // Deleting the held order frees its table.
        await held.DeleteAsync(again.Id);
        Assert.False(Assert.Single(await held.TablesAsync()).Occupied);
    }

    [Fact]
    public async Task Kitchen_tickets_are_numbered_per_day_shown_per_station_and_move_only_forward()
    {
        var (cloud, _, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        // The settings switch the shop to the restaurant pack before any tickets are fired.
        await cloud.Get<SettingsService>().SaveAsync("Corner Cafe", IndustryPack.Restaurant, IndustryPresets.For(IndustryPack.Restaurant), false, "LKR", "");
        var kitchen = cloud.Get<KitchenService>();
        // The two requests get ticket numbers 1 and 2 in request order; a null station lands on
        // the Kitchen station, as the last assertion shows.
        Assert.Equal(["1", "2"], await kitchen.FireAsync([
            new KitchenFireRequest(null, "Table 1", null, null, [new KitchenFireLine("Fried rice", 2, null)]),
            new KitchenFireRequest("Bar", "Table 1", null, null, [new KitchenFireLine("Iced tea", 1, "no sugar")])]));

        var bar = Assert.Single(await kitchen.ActiveAsync("Bar"));
        await kitchen.SetStatusAsync(bar.Id, KitchenStatus.Ready);
        // Status moves only forward, so a Ready ticket cannot go back to Working.
        await Assert.ThrowsAsync<AppException>(() => kitchen.SetStatusAsync(bar.Id, KitchenStatus.Working));
        await kitchen.SetStatusAsync(bar.Id, KitchenStatus.Served);
        // The served Bar ticket leaves the active list, and a null station lists every station, so
        // only the Kitchen ticket remains.
        Assert.Equal("Kitchen", Assert.Single(await kitchen.ActiveAsync(null)).Station);
    }

    [Fact]
    public async Task Document_numbers_run_on_per_scope_within_a_unit_of_work_and_after_it_is_saved()
    {
        var (cloud, _, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        var work = cloud.Get<IServiceProvider>();   // one unit of work: a request's scope
        var docs = work.GetRequiredService<DocumentNumberService>();
        // Numbers count separately for each prefix and run on within the scope before anything is
        // saved.
        Assert.Equal(("INV-000001", "INV-000002", "QT-000001"),
            (await docs.NextAsync("INV", "INV"), await docs.NextAsync("INV", "INV"), await docs.NextAsync("QT", "QT")));
        await work.GetRequiredService<AppDbContext>().SaveChangesAsync();
        // After the scope saves, a later call continues at 3, so the numbers taken before saving
        // are kept rather than reused.
        Assert.Equal("INV-000003", await cloud.Get<DocumentNumberService>().NextAsync("INV", "INV"));
    }
}
