/*
 * Checks every report family against the fixture's fixed data. Each theory runs once on SQLite and
 * once on PostgreSQL, so the two providers must give the same figures. Tables are compared through
 * Rows and single figures through Kpi. One test switches the shared user to the Clerk and puts the
 * owner back in a finally block, because the fixture and its context are shared by every test in
 * the class.
 */
using TelsaTia.Application.Admin;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Reports;
using Microsoft.Extensions.DependencyInjection;
using static TelsaTia.Tests.Reports.ReportData;

namespace TelsaTia.Tests.Reports;

/// <summary>Every report family on the till's SQLite and the cloud's PostgreSQL, over the data of <see cref="ReportData"/>.</summary>
public class ReportFiguresTests(ReportData data) : IClassFixture<ReportData>
{
    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Sales_reports_split_days_at_the_site_offset_and_leave_out_voided_bills(string db)
    {
        // R1 at 01:00 local on day 2 is still day 1 in UTC; V1 was voided.
        object?[][] days = [["2026-03-09", 2, 0, 1220, 100, 0, 1230, 110, 615], ["2026-03-10", 1, 1, 600, 0, 110, 550, 50, 660]];
        Rows(await data.RunAsync(db, "daily-sales"), days);
        // A 40-day range is read from the daily summaries, yet it must give the same two rows as
        // the live query.
        Rows(await data.RunAsync(db, "daily-sales", new ReportParams(Day2.AddDays(-40), Day2)), days);   // from the daily summaries
        // Cola nets 3 sold − 1 returned = 2: 300 − 100 = 200 in revenue, 180 − 60 = 120 in cost,
        // 80 in profit.
        Rows(await data.RunAsync(db, "sales-by-item"),
            ["WHSK", "Whisky", 1, 900, 700, 200], ["PHON", "Phone", 1, 500, 400, 100], ["COLA", "Cola", 2, 200, 120, 80], ["DEP", "Bottle deposit", 2, 20, 0, 20]);
        // The shares are out of 1620 in net sales: 520 / 1620 = 32.1% for the phone and deposits,
        // 900 for whisky, 200 for soft drinks.
        Rows(await data.RunAsync(db, "sales-by-category"),
            ["(uncategorised)", null, 3, 520, 32.1], ["Drinks", null, 1, 900, 55.6], ["Drinks", "Soft drinks", 2, 200, 12.3]);
        // The owner's 790 is S1's 240 plus S3's 550 after the 110 refund; the voided V1 is not
        // counted for the other cashier.
        Rows(await data.RunAsync(db, "sales-by-cashier"), ["Cashier", 1, 990, 100, 0, 0, 0, 990], ["Owner", 2, 790, 0, 1, 110, 1, 450]);
        Rows(await data.RunAsync(db, "sales-by-till"), ["Harbour", "T2 · Harbour", 1, 0, 990, 90], ["Main", "T1 · Front", 2, 1, 790, 70]);
        Rows(await data.RunAsync(db, "sales-by-hour"), ["01:00 - 01:59", 0, -110, -55], ["09:00 - 09:59", 1, 660, 330],
            ["10:00 - 10:59", 1, 240, 120], ["15:00 - 15:59", 1, 990, 495]);
        // Day 1 is 300 profit on 1120, or 26.79%; day 2 is 500 − 400 = 100 on 500, or 20%.
        Rows(await data.RunAsync(db, "gross-profit"), ["2026-03-09", 1120, 820, 300, 26.79], ["2026-03-10", 500, 400, 100, 20]);

        // Without the cost permission the item sheet shows discounts and the share returned.
        data.Ctx.UserId = data.Clerk;
        try { Rows(await data.RunAsync(db, "sales-by-item", new ReportParams(Day1, Day2, CategoryId: data.Drinks)), ["WHSK", "Whisky", 1, 900, 100, 0], ["COLA", "Cola", 2, 200, 0, 33.33]); }
        finally { data.Ctx.UserId = data.Owner; }
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Payments_and_cash_reports_net_change_refunds_and_drawer_movements(string db)
    {
        // Cash shows S1's 240 taken, net of change, less R1's 110 refund, giving 130.
        Rows(await data.RunAsync(db, "payments"), ["Card", 1, 990, 0, 990], ["On account / credit note", 1, 660, 0, 660], ["Cash", 1, 240, 110, 130]);
        var cashUp = await data.RunAsync(db, "cash-up");
        // The open shift has no expected, counted or variance figures yet.
        Rows(cashUp, ["2026-03-09 08:00", "2026-03-09 20:00", "T1", "Owner", 100, 240, 235, -5], ["2026-03-10 00:00", "open", "T1", "Owner", 100, null, null, null]);
        Assert.Equal("-5.00", Kpi(cashUp, "Shortages"));
        var expenses = await data.RunAsync(db, "cash-expenses", new ReportParams(Day1, Day2, data.BranchA));
        // The pickup takes 100 out of the drawer and is shown as not yet deposited.
        Rows(expenses, ["2026-03-09 18:00", "CM1", "Main", "T1", "PickUp", null, null, null, 100, -100, null, "not yet deposited"],
            ["2026-03-10 11:00", "CM2", "Main", "T1", "Expense", "Tea", null, null, 20, -20, null, null]);
        Assert.Equal("20.00", Kpi(expenses, "Expenses"));
        // Till payments cover only the open shift at till A: the cash refund of R1 and S3 on
        // account.
        Assert.Equal(["Cash -110", "On account / credit note 660"], (await data.TillAsync(db, "payments")).Rows.Select(r => $"{r[0]} {r[3]:0}").Order());
        Rows(await data.TillAsync(db, "cash-drawer"), ["11:00", "CM2", "Expense", "Tea", 20, -20]);
        Assert.Equal("-30.00", Kpi(await data.TillAsync(db, "x-report"), "Expected in drawer"));   // 100 float - 110 refund - 20 tea
        // The last Z is the closed shift 1, with its shortage of 5.
        Assert.Equal("-5.00", Kpi(await data.TillAsync(db, "last-z"), "Variance"));
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Stock_reports_value_move_and_forecast_the_stock(string db)
    {
        var valuation = await data.RunAsync(db, "stock-valuation");
        Assert.Equal(5, valuation.Rows.Count);
        // The total at cost is 71 cola × 60 + 4 whisky × 700 + 400 + 35 + 15 = 7510; the untracked
        // deposit has no row.
        Assert.Equal(7510m, Convert.ToDecimal(valuation.Totals![6]));
        // Branch A's 62 colas come to 3720 at cost and 6200 at the selling price, a margin of
        // 2480.
        Rows(await data.RunAsync(db, "stock-valuation", new ReportParams(Day1, Day2, data.BranchA, data.Drinks)), ["COLA", "Cola", "Drinks", 62, "pcs", 60, 3720, 100, 6200, 2480]);
        Rows(await data.RunAsync(db, "reorder"), ["COLA", "Cola", "Drinks", "Acme", 71, 80, 89, 5340]);
        // Cola: 50 opening, 24 received, 3 sold, 1 returned, −1 net through the transfer, 71
        // closing across both branches.
        Rows(await data.RunAsync(db, "stock-movement"), ["COLA", "Cola", 50, 24, 3, 1, 0, -1, 71], ["WHSK", "Whisky", 5, 0, 1, 0, 0, 0, 4]);
        // Stock that never sold in the range is valued at cost: 7 × 5 = 35 and 6 × 2.5 = 15.
        Rows(await data.RunAsync(db, "slow-moving"), ["OLD", "Old stock", null, 7, null, null, 35], ["YOG", "Yogurt", null, 6, null, null, 15]);
        // One phone sold over 7 days is 0.14 a day, so the single phone left lasts about 7 days.
        Rows(await data.RunAsync(db, "stock-out-forecast", new ReportParams(Day1, Day2, Days: 7)), ["PHON", "Phone", null, null, 1, 1, 0.14, 7, 1, 400, "Reorder soon"]);
        Rows(await data.RunAsync(db, "transfers"), ["2026-03-09", "TR1", "Main", "Harbour", "Received", 1, 10, 9, -1, 600, "2026-03-10"]);
        Rows(await data.RunAsync(db, "transfer-discrepancies"), ["2026-03-10", "TR1", "Main", "Harbour", "Cola", 10, 9, -1, -60, "Broken"]);
        Rows(await data.RunAsync(db, "expiry"), ["YOG", "Yogurt", "Y1", "2026-03-13", "Expiring", "Main", 6, 15]);
        Rows(await data.RunAsync(db, "bottle-deposits"), ["DEP", "Bottle deposit", 10, 2, 0, 2, 20, 0]);
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Purchasing_reports_net_returns_payments_and_free_goods(string db)
    {
        // Purchases of 1440, free goods worth 120, returns of 60, net 1380.
        Rows(await data.RunAsync(db, "purchases-by-supplier"), ["Acme", 1, 1440, 0, 120, 0, 1440, 60, 1380]);
        Rows(await data.RunAsync(db, "grn-register"), ["2026-03-09", "GRN1", "Acme", null, null, 1440, 400, 1040]);
        Rows(await data.RunAsync(db, "po-status"), ["2026-03-09", "PO1", "Acme", null, "PartiallyReceived", 1800, 80, 6]);
        Rows(await data.RunAsync(db, "free-items"), ["2026-03-09", "GRN1", "Acme", "Cola", 24, 2, 60, 120, Any]);
        // After the 400 payment and the 60 return, the supplier is owed 1040 − 60 = 980.
        Rows(await data.RunAsync(db, "payables-aging"), ["S1", "Acme", 0, 1040, 0, 0, 0, 60, 980]);
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Customer_reports_show_what_each_customer_bought_owes_and_holds_in_points(string db)
    {
        var byCustomer = await data.RunAsync(db, "sales-by-customer");
        // R1 does not count as a bill, so the customer has 2 bills; 660 of the 790 is still owed
        // from S3.
        Rows(byCustomer, ["Nimal", 2, 790, 660, "2026-03-10 09:00"]);
        // Walk-in sales are only S2's 990, because V1 is voided.
        Assert.Equal("990.00", Kpi(byCustomer, "Walk-in (no customer)"));
        Rows(await data.RunAsync(db, "receivables-aging"), ["C1", "Nimal", 660, 0, 0, 0, 0, 0, 660]);
        Rows(await data.RunAsync(db, "loyalty-balances"), ["Nimal", "0771", "Member", 88, 78, 78, "2026-03-10 09:00"]);
        // Points used are listed as Spent, with a negative sign.
        Rows(await data.RunAsync(db, "loyalty-ledger", new ReportParams(Day2, Day2)),
            ["2026-03-10 09:00", "Nimal", "Earned", "S3", 66, ""], ["2026-03-10 09:00", "Nimal", "Spent", "S3", -10, ""]);
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Tax_reports_split_rates_net_of_returns_and_the_excise_inside_sales(string db)
    {
        // The 10% base is 200 + 900 + 600 = 1700, taxed at 170; returns take off 100 and 10,
        // leaving 1600 and 160.
        Rows(await data.RunAsync(db, "tax"), ["0%", 20, 0, 0, 0, 20, 0], ["10%", 1700, 170, 100, 10, 1600, 160]);
        // The duty of 50 on 900 of whisky sales is 5.56%.
        Rows(await data.RunAsync(db, "excise-duty"), ["WHSK", "Whisky", 40, 700, 1, 0.7, 0.28, 50, 900, 5.56]);
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Repair_reports_list_jobs_overdue_work_and_serials_sold(string db)
    {
        var register = await data.RunAsync(db, "repair-register");
        Rows(register, ["J2", "2026-03-09 08:00", "Kamal", "Acer", null, "Delivered", null, 1, 0, 300, 300, "S9"],
            ["J1", "2026-03-09 09:00", "Nimal", "Nokia 3310", null, "InRepair", "Cashier", 1.1, 200, 500, 700, ""]);
        // Only the delivered J2 counts toward repair revenue.
        Assert.Equal("300.00", Kpi(register, "Repair revenue"));
        Rows(await data.RunAsync(db, "repair-open"), ["J1", "2026-03-09 09:00", 1, "Nimal", "", "Nokia 3310", "InRepair", "Cashier", "2026-03-09", "OVERDUE", 700, 100]);
        Rows(await data.RunAsync(db, "serial-sales"), ["2026-03-10 09:00", "S3", "Phone", "IMEI-1", "Nimal", "2027-03-10", 550]);
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Operations_and_detail_reports_list_discounts_returns_edits_and_the_till_day(string db)
    {
        // Only S2's line discount appears here; S3's price override is listed under exceptions
        // instead.
        Rows(await data.RunAsync(db, "discounts"), ["2026-03-09 15:00", "S2", "Cashier", "Whisky", 1000, 100, 0, 100, "line"]);
        Rows(await data.RunAsync(db, "returns"), ["2026-03-10 01:00", "R1", "S1", "Nimal", "Cola", 1, 110, "Cash", "Flat", "Owner"]);
        Rows(await data.RunAsync(db, "exceptions"), ["2026-03-10 09:00", "S3", "Owner", "Cola", "", 1, 110, 100, -10]);
        Rows(await data.RunAsync(db, "cashier-watch"), ["Cashier", 1, 990, 9.17, 0, 0, 0, ""], ["Owner", 2, 790, 0, 12.22, 25, 0, ""]);
        // The change time is compared as local wall-clock time, so the offset is added back to the
        // UTC value.
        Rows(await data.RunAsync(db, "price-changes"), [ReportData.At(Day1, 7) + ReportKit.LocalOffset, Any, "COLA", "Cola", "Selling", "Shared", 90, 100, 10, 11.1, "Owner"]);
        var x = await data.TillAsync(db, "x-report");
        // The open shift 2 nets 600 − 110 + 60 − 10 = 550, with one return of 110.
        Assert.Equal(("550.00", "1 / 110.00"), (Kpi(x, "Net sales"), Kpi(x, "Returns")));
        Assert.Equal("240.00", Kpi(await data.TillAsync(db, "last-z"), "Net sales"));
        // Cola nets to 0 at the till because the one sold is offset by R1.
        Rows(await data.TillAsync(db, "item-sales"), ["Phone", 1, 550], ["Cola", 0, 0]);
        Rows(await data.TillAsync(db, "cashiers"), ["Owner", 1, 1, 550]);
        Rows(await data.TillAsync(db, "hourly"), ["01:00", 0, -110], ["09:00", 1, 660]);
        Rows(await data.TillAsync(db, "returns"), ["01:00", "R1", "Cola", 1, 110, "Flat"]);
        Rows(await data.TillAsync(db, "discounts"), ["S3", "Cola", "Price 110.00 -> 100.00", 10]);
    }

    [Theory, InlineData("sqlite"), InlineData("pg")]
    public async Task Dashboards_and_daily_summaries_agree_with_the_sales(string db)
    {
        using var scope = data.Scope(db);
        var sp = scope.ServiceProvider;
        var a = await sp.GetRequiredService<DashboardService>().AnalyticsAsync(Day1, Day2, null);
        // 1230 + 550 = 1780 over 3 bills is 593.33 each; losses are the 110 refund and the margin
        // is 300 + 100.
        Assert.Equal((1780m, 3m, 593.33m, 110m, 400m), (a.Revenue.Current, a.Transactions.Current, a.AvgBasket.Current, a.Losses.Current, a.Margin.Current));
        Assert.Equal([1230m, 550m], a.Trend.Select(t => t.Net));
        Assert.Equal(240m, a.Heat[0, 10]);   // S1, Monday 10:00
        Assert.Equal(["Card 990", "Credit 660", "Cash 130"], a.Payments.Select(p => $"{p.Name} {p.Amount:0}"));
        Assert.Equal(["Drinks 1100", "Uncategorised 520"], a.Categories.Select(p => $"{p.Name} {p.Amount:0}"));
        Assert.Equal(["Harbour 990 200", "Main 790 200"], a.Branches.Select(b => $"{b.Name} {b.Net:0} {b.Margin:0}"));

        var fleet = await sp.GetRequiredService<DashboardService>().FleetAsync();
        // Main's till was seen at the clock's time and is Online; Harbour's was last seen 30
        // minutes earlier and is Stale.
        Assert.Equal(["Main Online 1/1 550", "Harbour Stale 0/1 0"], fleet.Branches.Select(b => $"{b.Name} {b.State} {b.TillsOnline}/{b.TillsTotal} {b.TodayNet:0}"));

        var reports = sp.GetRequiredService<ReportService>();
        var day = await reports.DashboardAsync(Day1);
        // One batch is expiring and one shift is open; only till A shows as online.
        Assert.Equal((1230m, 2, 1, 2, 1, 1, 1), (day.NetSales, day.Transactions, day.TerminalsOnline, day.TerminalsTotal, day.LowStockItems, day.ExpiringBatches, day.OpenShifts));
        // The sales list counts all five documents, including the return and the voided bill.
        Assert.Equal(5, (await reports.SalesAsync(null, Day1, Day2, 1)).TotalCount);
        // Only S2 appears in the controlled register; the voided V1 whisky is left out.
        Assert.Equal(["S2 Whisky 1"], (await reports.ControlledRegisterAsync(Day1, Day2)).Select(r => $"{r.DocumentNo} {r.ProductName} {r.SignedQty:0}"));

        // Reading day 2 after the built-through mark was left five days earlier builds day 1 too.
        await sp.GetRequiredService<SalesSummaryService>().RangeAsync(Day1.AddDays(-5), Day1.AddDays(-5));
        await sp.GetRequiredService<SalesSummaryService>().RangeAsync(Day2, Day2);
        var summaries = await sp.GetRequiredService<SalesSummaryService>().RangeAsync(Day1, Day2);
        // Each day has one summary row per branch; day 2 at Main holds the −110 cash refund and
        // the 660 on account.
        Assert.Equal(["2026-03-09 Main 1 240 20 100 240 0", "2026-03-09 Harbour 1 990 90 200 0 0", "2026-03-10 Main 1 550 50 100 -110 660"],
            summaries.OrderBy(s => s.Day).ThenByDescending(s => s.BranchId == data.BranchA)
                .Select(s => $"{s.Day:yyyy-MM-dd} {(s.BranchId == data.BranchA ? "Main" : "Harbour")} {s.Bills} {s.Net:0} {s.Tax:0} {s.Profit:0} {s.Cash:0} {s.Credit:0}"));
    }

    [Fact]
    public async Task An_unknown_report_key_is_refused()
    {
        // Both the report engine and the till report service refuse an unknown key with the same
        // NotFoundException message.
        Assert.Equal("Report not found.", (await Assert.ThrowsAsync<NotFoundException>(() => data.RunAsync("sqlite", "no-such-report"))).Message);
        Assert.Equal("Report not found.", (await Assert.ThrowsAsync<NotFoundException>(() => data.TillAsync("sqlite", "no-such-report"))).Message);
    }
}
