/*
 * Builds back-office report results for VAT per rate, till cash-up per shift, customer and
 * supplier aging, and excise duty on alcohol. Each report loads its data from LoadSalesAsync, the
 * shift and terminal sets on _db, or the AgingAsync calls on receivables and payables. It shapes that data into
 * object-array rows whose order matches its column list from C. It then returns a Result holding
 * those columns, the rows, summary label/value pairs and, for some reports, a footnote.
 */
using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Purchasing;
using TelsaTia.Application.Sales;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Contracts;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    #region Tax — what to declare, and what is payable

    /// <summary>
    ///     VAT per rate, net and gross: sales minus returns, never
    ///     a blend, reported from the tax each line carries rather than one share
    ///     of the bill total.
    /// </summary>
    private async Task<Result> TaxSummary(ReportParams p, CancellationToken ct)
    {
        // Both sales and returns come back from this call, and each tax rate below splits them
        // apart by Kind.
        var data = await LoadSalesAsync(p, ct);

        // Each line is paired with its parent sale so that grouping can use the line's own TaxRate
        // while still reading the sale's Kind. A bill with mixed rates therefore spreads across
        // several rows, which are ordered by ascending rate.
        var rows = data.Sales
            .SelectMany(s => s.Lines.Select(l => (S: s, L: l)))
            .GroupBy(x => x.L.TaxRate)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Lines whose sale Kind is neither Sale nor Return fall into neither list, so they
                // add to no column.
                var sales   = g.Where(x => x.S.Kind == SaleKind.Sale).ToList();
                var returns = g.Where(x => x.S.Kind == SaleKind.Return).ToList();
                // The values must follow the seven columns below in order. The net columns
                // subtract returns from sales: sales taxable 100 with tax 20 and returns taxable
                // 10 with tax 2 give a net of 90 and 18.
                return new object[]
                {
                    $"{g.Key:0.##}%",
                    Net(sales), sales.Sum(x => x.L.TaxAmount),
                    Net(returns), returns.Sum(x => x.L.TaxAmount),
                    Net(sales) - Net(returns),
                    sales.Sum(x => x.L.TaxAmount) - returns.Sum(x => x.L.TaxAmount),
                };
            })
            .ToList();

        return new(
            [
                C("Rate", ReportColumnKind.Text, false),
                C("Sales taxable", ReportColumnKind.Money), C("Sales tax", ReportColumnKind.Money),
                C("Returns taxable", ReportColumnKind.Money), C("Returns tax", ReportColumnKind.Money),
                C("Net taxable", ReportColumnKind.Money), C("Net tax", ReportColumnKind.Money),
            ], rows,
            [],
            "Check the figures with your accountant before filing a return.");
    }

    #endregion

    #region Cash up and the ledgers it reports

    /// <summary>
    ///     The cash-up every shop does at the end of a day, one row per till
    ///     session: what it opened with, what it should hold, what was counted,
    ///     and the variance between. Shift expected/declared already exist;
    ///     this is their register, and the shortages figure is what the
    ///     owner reads it for.
    /// </summary>
    private async Task<Result> CashUp(ReportParams p, CancellationToken ct)
    {
        // The filter below treats the converted start bound as inclusive and the end bound as
        // exclusive.
        var (from, to) = ReportKit.Utc(p.From, p.To);

        // Shifts are picked by their opening time only. A shift opened inside the range counts
        // even if it closed after the range ended, and one opened before the start does not count.
        IQueryable<Shift> shifts = _db.Shifts.AsNoTracking()
            .Where(s => s.OpenedAtUtc >= from && s.OpenedAtUtc < to);
        // The branch filter applies only when a BranchId is given; otherwise shifts from every
        // branch are included.
        if (p.BranchId is { } bid) shifts = shifts.Where(s => s.BranchId == bid);
        var list = await shifts.OrderBy(s => s.OpenedAtUtc).ToListAsync(ct);

        // Cashier names are fetched in one batch for all the shifts, and any cashier missing from
        // the result shows as "?".
        var names = await UserNamesAsync(list.Select(s => s.CashierId), ct);
        // Every terminal is loaded, not just the ones these shifts used, and each Id maps to its
        // Code.
        var tills = await _db.Terminals.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Code, ct);
        // A shift with no close time shows "open", and its cash figures are passed through as they
        // stand, nulls included.
        var rows = list.Select(s => (object?[])
        [
            ReportKit.Dt(s.OpenedAtUtc), s.ClosedAtUtc is { } c ? ReportKit.Dt(c) : "open",
            tills.GetValueOrDefault(s.TerminalId, "?"),
            names.GetValueOrDefault(s.CashierId, "?"),
            s.OpeningFloat, s.ExpectedCash, s.DeclaredCash, s.Variance,
        ]).ToList();

        // Only negative variances are summed, so overs never offset shortages. Variances of -5, +3
        // and null give -5, because a null variance fails the < 0 test.
        var short_ = list.Where(s => s.Variance < 0).Sum(s => s.Variance ?? 0m);
        return new(
        [
            C("Opened", ReportColumnKind.DateTime, false), C("Closed", ReportColumnKind.DateTime, false),
            C("Till", ReportColumnKind.Text, false), C("Cashier", ReportColumnKind.Text, false),
            C("Float", ReportColumnKind.Money), C("Expected cash", ReportColumnKind.Money),
            C("Counted", ReportColumnKind.Money), C("Variance", ReportColumnKind.Money),
        ],
        rows,
        [new("Shortages", short_.ToString("N2")), new("Shifts", rows.Count.ToString())]);
    }

    /// <summary>
    /// Rows copy each aging record straight into the bucket columns, and no date or branch filter
    /// from the report parameters is applied.
    /// </summary>
    private async Task<Result> ReceivablesAging(CancellationToken ct)
    {
        var lines = await receivables.AgingAsync(ct);
        var rows = lines.Select(r => (object?[]) [r.Code, r.Name,
            r.Current, r.D1To30, r.D31To60, r.D61To90, r.Over90, r.UnappliedCredit, r.Balance]).ToList();
        return new(
            [
                C("Code", ReportColumnKind.Text, false), C("Customer", ReportColumnKind.Text, false),
                C("Current", ReportColumnKind.Money), C("1-30", ReportColumnKind.Money),
                C("31-60", ReportColumnKind.Money), C("61-90", ReportColumnKind.Money),
                C("90+", ReportColumnKind.Money), C("Unapplied credit", ReportColumnKind.Money),
                C("Balance", ReportColumnKind.Money),
            ], rows, []);
    }

    /// <summary>
    /// Rows take the same shape as receivables, but the column labels are worded for money owed to
    /// suppliers.
    /// </summary>
    private async Task<Result> PayablesAging(CancellationToken ct)
    {
        var lines = await payables.AgingAsync(ct);
        var rows = lines.Select(r => (object?[]) [r.Code, r.Name,
            r.Current, r.D1To30, r.D31To60, r.D61To90, r.Over90, r.UnappliedCredit, r.Balance]).ToList();
        return new(
            [
                C("Code", ReportColumnKind.Text, false), C("Supplier", ReportColumnKind.Text, false),
                C("Not due", ReportColumnKind.Money), C("1-30", ReportColumnKind.Money),
                C("31-60", ReportColumnKind.Money), C("61-90", ReportColumnKind.Money),
                C("90+", ReportColumnKind.Money), C("Unapplied payments", ReportColumnKind.Money),
                C("Balance owed", ReportColumnKind.Money),
            ], rows, []);
    }

    #endregion

    #region Excise duty — the spirits report

    /// <summary>
    ///     Excise duty per product and the pure alcohol that carries it, net of
    ///     returns: the question being asked is "how many units and how many
    ///     litres of alcohol did I sell, and how much duty is sitting inside
    ///     those sales".
    /// </summary>
    private async Task<Result> ExciseDuty(ReportParams p, CancellationToken ct)
    {
        var data = await LoadSalesAsync(p, ct);
        var rows = new List<object?[]>();
        // These running totals feed the summary, and they collect only the rows that are kept.
        decimal units = 0, litres = 0, duty = 0, sales = 0;
        // Only lines that carry duty or alcohol are kept, and they are grouped by product across
        // both sales and returns.
        foreach (var spirit in data.Sales.SelectMany(s => s.Lines.Where(l =>
                     l.ExciseDuty != 0 || l.AlcoholLitres != 0).Select(l => (S: s, L: l)))
                     .GroupBy(x => x.L.ProductId))
        {
            // The product may be missing from the lookup, in which case the fallbacks "?", the
            // first line's description and 0 are used.
            data.Products.TryGetValue(spirit.Key, out var product);
            // Each line is weighted by its sale's Sign. With a sign of -1 on returns, 5 sold and 2
            // returned give 3.
            var q    = spirit.Sum(x => x.S.Sign * x.L.Quantity);
            var lit  = spirit.Sum(x => x.S.Sign * x.L.AlcoholLitres);
            var duty_ = spirit.Sum(x => x.S.Sign * x.L.ExciseDuty);
            // The net sales value is the first item from Values with true, and Sign is not applied
            // to it here.
            var net  = spirit.Sum(x => Values(x.S, x.L, true).Item1);
            // A product that nets to zero units and zero duty, such as one bottle sold and then
            // returned, is dropped. Its litres and sales are then also left out of the totals.
            if (q == 0 && duty_ == 0) continue;

            // This value is in millilitres and is divided by 1000 below: 3 units
            // of 700 ml give 2.1 litres.
            var mlPerUnit = product?.VolumeMl ?? 0m;
            rows.Add(
            [
                product?.Sku ?? "?",
                product?.Name ?? spirit.First().L.Description,
                product?.AlcoholPercent ?? 0m,
                product?.VolumeMl ?? 0m,
                q,
                Math.Round(q * mlPerUnit / 1000m, 3),
                Math.Round(lit, 3),
                duty_,
                net,
                ReportKit.Pct(duty_, net),
            ]);
            units  += q;
            litres += lit;
            duty   += duty_;
            sales  += net;
        }

        // The rows are sorted by duty, highest first. The cast works only while index 7 holds the
        // decimal duty value.
        rows = rows.OrderByDescending(r => (decimal)r[7]!).ToList();
        return new(
            [
                C("SKU", ReportColumnKind.Text, false),
                C("Product", ReportColumnKind.Text, false),
                C("Strength %", ReportColumnKind.Number, false),
                C("Size ml", ReportColumnKind.Number, false),
                C("Units", ReportColumnKind.Number),
                C("Litres", ReportColumnKind.Number),
                C("Pure alcohol (L)", ReportColumnKind.Number),
                C("Excise duty", ReportColumnKind.Money),
                C("Net sales", ReportColumnKind.Money),
                C("Duty % of sales", ReportColumnKind.Percent, false),
            ],
            rows,
            [
                new("Units sold (net of returns)", units.ToString("N0")),
                new("Pure alcohol (litres)", litres.ToString("N3")),
                new("Excise duty inside sales", duty.ToString("N2")),
                new("Duty as % of net sales", ReportKit.Pct(duty, sales).ToString("N2") + "%"),
            ],
            "The duty is the amount already inside the selling price, worked out from each product's strength, size and duty rate at the moment of sale. Editing a product later does not change past bills.");
    }

    #endregion
}
