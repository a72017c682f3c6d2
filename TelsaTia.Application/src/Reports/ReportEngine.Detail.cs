/*
 * Builds one sales report per method. Each loads sales for the request's filters through
 * LoadSalesAsync, groups them in memory by cashier, branch and till, local hour, customer or
 * payment method, and returns a Result of columns and object-array rows, sometimes with headline
 * KPIs or a note. Each row array is positional and must match the order of the columns built after
 * it. Sorting reads cells by index and casts them, so moving a cell means updating the sort as
 * well.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    private async Task<Result> SalesByCashier(ReportParams p, CancellationToken ct)
    {
        var d = await LoadSalesAsync(p, ct, false);
        // Cashier names are fetched in one batch for every cashier in the data, and an unknown id
        // shows as "?".
        var names = await UserNamesAsync(d.Sales.Select(s => s.CashierId), ct);
        var rows = d.Sales.GroupBy(s => s.CashierId).Select(g =>
        {
            var bills = g.Where(s => s.Kind == SaleKind.Sale).ToList();
            var rets  = g.Where(s => s.Kind == SaleKind.Return).ToList();
            // Net sales is the total of bills minus the total of returns, so bills of 500 and 300
            // with one 100 return give 700. Avg bill uses bills only: 800 / 2 = 400, or 0 when the
            // cashier has no bills.
            var net   = bills.Sum(s => s.GrandTotal) - rets.Sum(s => s.GrandTotal);
            return new object[] { names.GetValueOrDefault(g.Key, "?"),
                bills.Count, net, bills.Sum(s => s.DiscountTotal), rets.Count, rets.Sum(s => s.GrandTotal),
                bills.Sum(s => s.Lines.Count(l => l.PriceOverridden)),
                bills.Count == 0 ? 0m : Math.Round(bills.Sum(s => s.GrandTotal) / bills.Count, 2) };
        }).OrderByDescending(r => (decimal)r[2]).ToList();
        var cols = new[] { C("Cashier", ReportColumnKind.Text, false), C("Bills", ReportColumnKind.Number), C("Net sales", ReportColumnKind.Money),
            C("Discounts", ReportColumnKind.Money), C("Returns", ReportColumnKind.Number), C("Returns value", ReportColumnKind.Money),
            C("Price edits", ReportColumnKind.Number), C("Avg bill", ReportColumnKind.Money, false) };
        return new Result(cols, rows);
    }

    private async Task<Result> SalesByTill(ReportParams p, CancellationToken ct)
    {
        // Clears the branch filter so tills from every branch are included, because this report
        // groups by branch itself. All other filters stay as passed.
        var d = await LoadSalesAsync(p with { BranchId = null }, ct, false);
        // The full branch and terminal tables are loaded as id lookups, and any id not found shows
        // as "?".
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var tills = await _db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => $"{t.Code} · {t.Name}", ct);
        var rows = d.Sales.GroupBy(s => new { s.BranchId, s.TerminalId })
            .Select(g => new object[] { branches.GetValueOrDefault(g.Key.BranchId, "?"), tills.GetValueOrDefault(g.Key.TerminalId, "?"),
                g.Count(s => s.Kind == SaleKind.Sale), g.Count(s => s.Kind == SaleKind.Return),
                g.Sum(s => s.Sign * s.GrandTotal), g.Sum(s => s.Sign * s.TaxTotal) })
            .OrderBy(r => (string)r[0]).ThenByDescending(r => (decimal)r[4]).ToList();
        var cols = new[] { C("Branch", ReportColumnKind.Text, false), C("Till", ReportColumnKind.Text, false),
            C("Bills", ReportColumnKind.Number), C("Returns", ReportColumnKind.Number),
            C("Net sales", ReportColumnKind.Money), C("Tax", ReportColumnKind.Money) };
        return new Result(cols, rows);
    }

    private async Task<Result> SalesByHour(ReportParams p, CancellationToken ct)
    {
        var d = await LoadSalesAsync(p, ct, false);
        // Counts the days in the range including both ends, so a range from the 1st to the 7th
        // gives 7. Math.Max keeps the divisor at 1 or more, even when To comes before From.
        var days = Math.Max(1, p.To.DayNumber - p.From.DayNumber + 1);
        // Hours are taken from local time, and an hour with no sales gets no row.
        var rows = d.Sales.GroupBy(s => ReportKit.Local(s.OccurredAtUtc).Hour).OrderBy(g => g.Key)
            .Select(g => new object[] { $"{g.Key:00}:00 - {g.Key:00}:59", g.Count(x => x.Kind == SaleKind.Sale),
                g.Sum(x => x.Sign * x.GrandTotal), Math.Round(g.Sum(x => x.Sign * x.GrandTotal) / days, 2) }).ToList();
        // Picks the hour with the highest net sales. On a tie the earlier hour wins, because the
        // rows are already in hour order and OrderByDescending is stable. With no rows, no KPI is
        // added.
        var busiest = rows.OrderByDescending(r => (decimal)r[2]).FirstOrDefault();
        var cols = new[] { C("Hour", ReportColumnKind.Text, false), C("Bills", ReportColumnKind.Number),
            C("Net sales", ReportColumnKind.Money), C("Avg per day", ReportColumnKind.Money, false) };
        return new Result(cols, rows, busiest == null ? [] : [new TelsaTia.Contracts.ReportKpi("Busiest hour", (string)busiest[0])]);
    }

    private async Task<Result> SalesByCustomer(ReportParams p, CancellationToken ct)
    {
        var d = await LoadSalesAsync(p, ct, true);
        var rows = d.Sales.Where(s => s.CustomerId != null).GroupBy(s => s.CustomerId!.Value).Select(g =>
        {
            // The displayed name comes from the customer's most recent sale.
            var latest = g.OrderByDescending(s => s.OccurredAtUtc).First();
            return new object[] { latest.CustomerName, g.Count(s => s.Kind == SaleKind.Sale), g.Sum(s => s.Sign * s.GrandTotal),
                g.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.OnAccountAmount),
                ReportKit.Dt(g.Max(s => s.OccurredAtUtc)) };
        }).OrderByDescending(r => (decimal)r[2]).ToList();
        // Sales with no customer are left out of the rows and reported as a single walk-in KPI.
        var walkin = d.Sales.Where(s => s.CustomerId == null).Sum(s => s.Sign * s.GrandTotal);
        var cols = new[] { C("Customer", ReportColumnKind.Text, false), C("Bills", ReportColumnKind.Number),
            C("Net sales", ReportColumnKind.Money), C("On credit", ReportColumnKind.Money),
            C("Last visit", ReportColumnKind.Date, false) };
        return new Result(cols, rows, [new TelsaTia.Contracts.ReportKpi("Walk-in (no customer)", walkin.ToString("N2")), new TelsaTia.Contracts.ReportKpi("Customers", rows.Count.ToString("N0"))]);
    }

    private async Task<Result> Payments(ReportParams p, CancellationToken ct)
    {
        var d = await LoadSalesAsync(p, ct, true);
        // Sale.ChangeDue is given back, so it is netted out of the Cash total.
        var rows = d.Sales.SelectMany(s => s.Payments.Select(pay => (s, pay))).GroupBy(x => x.pay.Method).Select(g =>
        {
            var taken    = g.Where(x => x.s.Kind == SaleKind.Sale).Sum(x => x.pay.Amount);
            // Distinct counts a sale's change once, even when that sale has several cash payments.
            // Two cash payments of 50 on a 90 sale with ChangeDue 10 give taken 100, change 10 and
            // net 90.
            var changeOut = g.Key == PaymentMethod.Cash ? g.Where(x => x.s.Kind == SaleKind.Sale).Select(x => x.s).Distinct().Sum(s => s.ChangeDue) : 0m;
            var refund   = g.Where(x => x.s.Kind == SaleKind.Return).Sum(x => x.pay.Amount);
            // Payments counts tenders on sales only. Net is the amount taken minus change and
            // refunds.
            return new object[] { Label(g.Key), g.Count(x => x.s.Kind == SaleKind.Sale), taken - changeOut, refund, taken - changeOut - refund };
        }).OrderByDescending(r => (decimal)r[4]).ToList();
        var cols = new[] { C("Method", ReportColumnKind.Text, false), C("Payments", ReportColumnKind.Number),
            C("Taken (net of change)", ReportColumnKind.Money), C("Refunded", ReportColumnKind.Money), C("Net", ReportColumnKind.Money) };
        return new Result(cols, rows, [], "Credit = put on customer account (sales) or credit note (returns).");
    }

    /// <summary>
    /// Turns a payment method into its display label, and any method not listed falls back to its
    /// enum name.
    /// </summary>
    internal static string Label(PaymentMethod m) => m switch
    {
        PaymentMethod.OnAccount => "On account / credit note",
        PaymentMethod.CustomerCredit => "Customer credit used",
        PaymentMethod.RepairAdvance => "Repair advance applied",
        PaymentMethod.LoyaltyPoints => "Loyalty points used",
        PaymentMethod.Transfer => "Bank transfer",
        PaymentMethod.Cheque => "Other / cheque",
        _ => m.ToString(),
    };
}
