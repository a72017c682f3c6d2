/*
 * Turns one period's loaded sales into five on-screen reports: discounted lines, return lines with
 * their original invoice numbers, hand-edited price or name lines, a per-cashier comparison
 * against team rates with flags, and daily gross profit. Each report starts from LoadSalesAsync.
 * All but gross profit resolve cashier ids to names through UserNamesAsync. Rows are built in
 * memory as object arrays whose positions must match the Columns list, then wrapped in a Result
 * with KPIs and an optional caption.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>
/// The on-screen side of reporting: the catalogue, and one dedicated query + shaping per finding-type report. Every report comes back
/// pre-shaped (the columns, the rows and the KPIs the screen will show), so the page only ever lays values out.
/// </summary>
public sealed partial class ReportEngine
{
    /// <summary>
    /// Lists every discounted line on ordinary sales, one row per line, with the line's own
    /// discount and its share of any bill discount side by side.
    /// </summary>
    private async Task<Result> Discounts(ReportParams p, CancellationToken ct)
    {
        var sales = await LoadSalesAsync(p, ct, false);
        var names = await UserNamesAsync(sales.Sales.Select(s => s.CashierId), ct);

        // Return documents are skipped, and a line qualifies if either discount is positive. Gross
        // is quantity times unit price rounded to cents with .NET's default to-even rounding, so 3
        // × 1.995 = 5.985 becomes 5.98. Type prefers the bill percentage whenever the sale has one
        // (10 shows "10% bill", 12.5 shows "12.5% bill"), even if the line also has its own
        // discount. Without a percentage, any bill share reads "bill amount", otherwise "line".
        var rows = sales.Sales.Where(s => s.Kind == SaleKind.Sale).SelectMany(s => s.Lines
            .Where(l => l.DiscountAmount > 0m || l.BillDiscount > 0m)
            .Select(l => new object[]
            {
                ReportKit.Dt(s.OccurredAtUtc), s.DocumentNo, names.GetValueOrDefault(s.CashierId, "?"), l.Description,
                Math.Round(l.Quantity * l.UnitPrice, 2), l.DiscountAmount, l.BillDiscount, l.DiscountAmount + l.BillDiscount,
                s.BillDiscountPercent is decimal pct ? $"{pct:0.##}% bill" : l.BillDiscount > 0m ? "bill amount" : "line"
            })).ToList();

        // The four money columns are marked for totals, and each row's values sit in the same
        // order as these columns.
        return new Result(
            Columns:
            [
                C("Date", ReportColumnKind.DateTime), C("Bill", ReportColumnKind.Text), C("Cashier", ReportColumnKind.Text),
                C("Item", ReportColumnKind.Text), C("Gross", ReportColumnKind.Money, total: true),
                C("Line discount", ReportColumnKind.Money, total: true), C("Bill discount share", ReportColumnKind.Money, total: true),
                C("Total discount", ReportColumnKind.Money, total: true), C("Type", ReportColumnKind.Text)
            ],
            Rows: rows,
            Kpis: [],
            Caption: null);
    }

    /// <summary>
    /// One row per line of each return in the period, oldest first, so a return's customer, refund
    /// methods, reason and cashier repeat on every one of its lines.
    /// </summary>
    private async Task<Result> Returns(ReportParams p, CancellationToken ct)
    {
        var sales = await LoadSalesAsync(p, ct, true);
        var names = await UserNamesAsync(sales.Sales.Select(s => s.CashierId), ct);

        // Original ids are collected once and deduplicated so the lookup below is a single query
        // rather than one per return.
        var origIds = sales.Sales.Where(s => s.ReturnOfSaleId.HasValue).Select(s => s.ReturnOfSaleId!.Value).Distinct().ToList();
        // The query is not limited to the report period, so a return can show an invoice from an
        // earlier period; an original id with no match gives a null cell rather than "(no
        // receipt)".
        var originals = await _db.Sales.AsNoTracking()
            .Where(s => origIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.DocumentNo, ct);

        var rows = sales.Sales.Where(s => s.Kind == SaleKind.Return).OrderBy(s => s.OccurredAtUtc).SelectMany(s => s.Lines
            .Select(l => new object[]
            {
                ReportKit.Dt(s.OccurredAtUtc), s.DocumentNo,
                s.ReturnOfSaleId is Guid originalId ? originals.GetValueOrDefault(originalId) : "(no receipt)",
                s.CustomerName, l.Description, l.Quantity, l.LineTotal,
                string.Join(", ", s.Payments.Select(x => Label(x.Method))), s.ReturnReason,
                names.GetValueOrDefault(s.CashierId, "?")
            })).ToList();

        return new Result(
            Columns:
            [
                C("Date", ReportColumnKind.DateTime), C("Return no", ReportColumnKind.Text), C("Original invoice", ReportColumnKind.Text),
                C("Customer", ReportColumnKind.Text), C("Item", ReportColumnKind.Text), C("Qty", ReportColumnKind.Number, total: true),
                C("Value", ReportColumnKind.Money, total: true), C("Refund by", ReportColumnKind.Text), C("Reason", ReportColumnKind.Text),
                C("Cashier", ReportColumnKind.Text)
            ],
            Rows: rows,
            Kpis: [],
            Caption: null);
    }

    /// <summary>
    /// Lists sale lines whose price was overridden or whose printed name was changed, showing the
    /// catalogue name next to the edited text.
    /// </summary>
    private async Task<Result> Exceptions(ReportParams p, CancellationToken ct)
    {
        var sales = await LoadSalesAsync(p, ct, false);
        var names = await UserNamesAsync(sales.Sales.Select(s => s.CashierId), ct);

        var overrides = sales.Sales.Where(s => s.Kind == SaleKind.Sale).SelectMany(s => s.Lines
            .Where(l => l.PriceOverridden || l.NameEdited)
            .Select(l =>
            {
                // The catalogue name comes from the products loaded with the sales; a product not
                // among them shows "?".
                sales.Products.TryGetValue(l.ProductId, out var product);
                // Difference is (sold at − list) × quantity rounded to cents, negative when sold
                // below list: list 10, sold 8, quantity 3 gives −6.00. A name-only edit gets 0,
                // and "Printed as" stays blank unless the name was edited.
                return new object[]
                {
                    ReportKit.Dt(s.OccurredAtUtc), s.DocumentNo, names.GetValueOrDefault(s.CashierId, "?"),
                    product?.Name ?? "?", l.NameEdited ? l.Description : "",
                    l.Quantity, l.ListPrice, l.UnitPrice, l.PriceOverridden ? Math.Round((l.UnitPrice - l.ListPrice) * l.Quantity, 2) : 0m
                };
            })).ToList();

        var columns = new[]
        {
            C("Date", ReportColumnKind.DateTime), C("Bill", ReportColumnKind.Text), C("Cashier", ReportColumnKind.Text),
            C("Product", ReportColumnKind.Text), C("Printed as", ReportColumnKind.Text), C("Qty", ReportColumnKind.Number),
            C("List price", ReportColumnKind.Money), C("Sold at", ReportColumnKind.Money),
            C("Difference", ReportColumnKind.Money, total: true)
        };

        // The KPI counts rows, which are edited lines, not bills.
        return new Result(
            Columns: columns,
            Rows: overrides,
            Kpis: [new ReportKpi("Edited lines", overrides.Count.ToString("N0"))],
            Caption: null);
    }

    /// <summary>
    /// Per-cashier table with running totals at the bottom. Anything unusual for this team lands in a "Flags"
    /// column with the reason spelled out - so the manager doesn't have to do the rate maths themselves. Two
    /// thresholds, both deliberately high: a cashier must be discounting/returning/editing at least half as much
    /// again as the team average AND above a floor that would be normal for any cashier, or they aren't flagged.
    /// </summary>
    private async Task<Result> CashierWatch(ReportParams p, CancellationToken ct)
    {
        var sales = await LoadSalesAsync(p, ct, false);
        var names = await UserNamesAsync(sales.Sales.Select(s => s.CashierId), ct);

        // Groups sales and returns by cashier. Returns feed only the Returns total, while bills,
        // lines, discounts, price edits and overrides come from sales alone; Overrides counts
        // bills that carry an authorizing user.
        var byCashier = sales.Sales
            .GroupBy(s => s.CashierId)
            .Select(g =>
            {
                var bills = g.Where(s => s.Kind == SaleKind.Sale).ToList();
                var returns = g.Where(s => s.Kind == SaleKind.Return).ToList();
                var lines = bills.SelectMany(s => s.Lines).ToList();
                return new CashierStat(
                    Id: g.Key,
                    Bills: bills.Count,
                    Sales: bills.Sum(s => s.GrandTotal),
                    Discounts: bills.Sum(s => s.DiscountTotal),
                    Returns: returns.Sum(s => s.GrandTotal),
                    Lines: lines.Count,
                    PriceEdits: lines.Count(l => l.PriceOverridden),
                    Overrides: bills.Count(s => s.AuthorizedByUserId is not null));
            })
            .ToList();

        // Team rates come from summed totals, so a busy cashier weighs more than a quiet one.
        // Discounts are measured against sales plus discounts: 100 of discounts on 900 of sales is
        // taken as 100 of 1000.
        var teamDiscount = ReportKit.Pct(byCashier.Sum(s => s.Discounts), byCashier.Sum(s => s.Sales) + byCashier.Sum(s => s.Discounts));
        var teamReturns = ReportKit.Pct(byCashier.Sum(s => s.Returns), byCashier.Sum(s => s.Sales));
        var teamEdits = ReportKit.Pct(byCashier.Sum(s => s.PriceEdits), byCashier.Sum(s => s.Lines));

        // A single-cashier team has nothing to compare against - no flag, and the caption below says why.
        var canCompare = byCashier.Count >= 2;

        var rows = byCashier
            .Select(s =>
            {
                // Each cashier's rates use the same formulas as the team's so the two can be
                // compared directly.
                var discountRate = ReportKit.Pct(s.Discounts, s.Sales + s.Discounts);
                var returnRate = ReportKit.Pct(s.Returns, s.Sales);
                var editRate = ReportKit.Pct(s.PriceEdits, s.Lines);

                var flags = new List<string>();
                // A cashier with fewer than five bills, including one who only processed returns,
                // never gets a flag.
                if (canCompare && s.Bills >= 5)
                {
                    // Each check passes the cashier's rate, the team rate and a per-metric number;
                    // 2, 3 and 5 match the percentages in the caption below.
                    if (Outlier(discountRate, teamDiscount, 2m)) flags.Add("High discounts");
                    if (Outlier(returnRate, teamReturns, 3m)) flags.Add("High returns");
                    if (Outlier(editRate, teamEdits, 5m)) flags.Add("Many price edits");
                }

                // Net sales is sales minus returns and can go negative. The sort below reads
                // positions 2 and 7 by cast, so this array and the columns must stay in step.
                return new object[]
                {
                    names.GetValueOrDefault(s.Id, "?"), s.Bills, s.Sales - s.Returns, discountRate, returnRate, editRate,
                    s.Overrides, string.Join(", ", flags)
                };
            })
            .OrderByDescending(r => ((string)r[7]).Length > 0)  // flagged cashiers first, then by net sales
            .ThenByDescending(r => (decimal)r[2])
            .ToList();

        // Counted from the Flags text, so a row counts as flagged whenever any reason was added.
        var flagged = rows.Count(r => ((string)r[7]).Length > 0);

        // The caption switches on canCompare so the screen explains why nobody is flagged when
        // there is only one cashier.
        return new Result(
            Columns:
            [
                C("Cashier", ReportColumnKind.Text), C("Bills", ReportColumnKind.Number, total: true), C("Net sales", ReportColumnKind.Money, total: true),
                C("Discounts % of sales", ReportColumnKind.Percent), C("Returns % of sales", ReportColumnKind.Percent),
                C("Price edits % of lines", ReportColumnKind.Percent), C("Manager overrides", ReportColumnKind.Number, total: true), C("Flags", ReportColumnKind.Text)
            ],
            Rows: rows,
            Kpis: [new ReportKpi("Cashiers flagged", flagged.ToString()), new ReportKpi("Team discount rate", $"{teamDiscount:0.##}%"), new ReportKpi("Team return rate", $"{teamReturns:0.##}%")],
            Caption: canCompare
                ? "Flagged = at least 5 bills and a rate well above the team's (1.5x or more, and above 2% discounts / 3% returns / 5% price edits). A flag is a reason to look, not proof of anything."
                : "Needs two or more cashiers in the period to compare - with one, there is no team average to measure against.");
    }

    /// <summary>
    /// Daily gross profit: net sales excluding tax, cost, profit and margin for each local day.
    /// </summary>
    private async Task<Result> GrossProfit(ReportParams p, CancellationToken ct)
    {
        // The tenant's setting on whether prices include tax is passed to Values for every line,
        // which supplies that line's net and cost.
        var tenant = await settings.GetAsync(ct);
        var sales = await LoadSalesAsync(p, ct, false);

        // Days are keyed by ReportKit.LocalDay of each sale's UTC time and listed in date order;
        // every loaded sale is included, whatever its Kind.
        var rows = sales.Sales.GroupBy(s => ReportKit.LocalDay(s.OccurredAtUtc)).OrderBy(g => g.Key).Select(g =>
        {
            var lines = g.SelectMany(s => s.Lines.Select(l => Values(s, l, tenant.PricesIncludeTax))).ToList();
            var netExTax = lines.Sum(v => v.Net);
            var cost = lines.Sum(v => v.Cost);
            // Margin is profit over net ex tax: net 500 and cost 350 give a profit of 150,
            // measured as 150 of 500.
            return new object[] { ReportKit.D(g.Key), netExTax, cost, netExTax - cost, ReportKit.Pct(netExTax - cost, netExTax) };
        }).ToList();

        // Totals are summed back from the row cells so the KPIs agree with the column totals; this
        // relies on positions 1 and 2 holding decimals.
        var totalNet = rows.Sum(r => (decimal)r[1]);
        var totalCost = rows.Sum(r => (decimal)r[2]);

        return new Result(
            Columns:
            [
                C("Date", ReportColumnKind.Date), C("Net sales (ex tax)", ReportColumnKind.Money, total: true), C("Cost of sales", ReportColumnKind.Money, total: true),
                C("Gross profit", ReportColumnKind.Money, total: true), C("Margin %", ReportColumnKind.Percent)
            ],
            Rows: rows,
            Kpis: [new ReportKpi("Gross profit", (totalNet - totalCost).ToString("N2")), new ReportKpi("Margin", $"{ReportKit.Pct(totalNet - totalCost, totalNet):0.##}%")],
            Caption: "Cost = cost price recorded on each sale line (weighted average or batch cost at the time of sale).");
    }
}
