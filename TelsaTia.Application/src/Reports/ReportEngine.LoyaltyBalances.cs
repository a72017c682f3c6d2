/*
 * Builds the loyalty balances report in two database round trips. First, loyalty entries are
 * grouped per customer into a signed balance, an earned total and the latest movement time.
 * Second, names and phones are loaded for just those customer ids, including deleted customers,
 * within the current tenant. Rows are then assembled largest balance first and returned with
 * column definitions, three summary figures and a footnote.
 */
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    /// <summary>Loyalty balances.
    ///
    /// <para>Customer, phone, tier (based on earned points), earned points, the
    /// point balance and what that balance is worth at the current point value.</para></summary>
    async Task<Result> LoyaltyBalances(CancellationToken ct)
    {
        // The rules first.
        var tenant   = await _tenants.GetAsync(ct);
        // The tenant's loyalty rules supply both the tier thresholds used by TierFor and the
        // PointValue used to turn points into money for the rows and the liability figure.
        var rules    = LoyaltyRules.From(tenant);

        // Balance, earned, and the date of every customer's last movement - in
        // one query, so the report never holds a row per loyalty entry in memory.
        var summed = await _db.LoyaltyEntries.AsNoTracking()
            .GroupBy(e => e.CustomerId)
            .Select(g => new
            {
                CustomerId = g.Key,
                Balance    = g.Sum(e => e.Points),        // signed
                // only genuinely-earned points count for the tier - a redemption
                // must not lift the guest's tier
                Earned     = g.Where(x => x.Kind == LoyaltyKind.Earned || x.Kind == LoyaltyKind.Adjusted)
                              .Sum(x => x.Points),
                Last       = g.Max(e => e.CreatedAtUtc),
            })
            .ToListAsync(ct);

        // If there are no loyalty entries, this list is empty, so no customers are matched and the
        // report has no rows and zero totals.
        var ids = summed.Select(x => x.CustomerId).ToList();
        // Query filters are lifted so deleted customers are still found; the
        // tenant is bound explicitly in their place.
        var all = await _db.Customers.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.TenantId == _ctx.TenantId && ids.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.Phone })
            .ToDictionaryAsync(c => c.Id, ct);

        var rows = new List<object[]>();
        // Sorting by signed balance puts the biggest liabilities first, and customers with
        // negative balances fall to the bottom.
        foreach (var s in summed.OrderByDescending(x => x.Balance))
        {
            // No customer card for this id: the customer is gone, but the
            // point movements were real and stay counted.
            var c = all.GetValueOrDefault(s.CustomerId);
            // Tiered on what she EARNED, never on her balance - a guest who spends
            // must not fall off the scheme.
            var earned = Math.Max(0, s.Earned);

            // Only earned is clamped at zero. The balance can stay negative, so its worth can be
            // negative too: a balance of -40 at a point value of 0.05 gives -2.00.
            rows.Add(new object[]
            {
                c?.Name    ?? "(deleted customer)",
                c?.Phone,
                rules.TierFor(earned).ToString(),
                (decimal)earned,
                (decimal)s.Balance,
                s.Balance * rules.PointValue,
                ReportKit.Dt(s.Last),
            });
        }

        // The summary figures come from the same signed balances, so negative balances reduce the
        // outstanding points and liability. The customer count includes deleted customers.
        return new Result(
            [
                C("Customer",          ReportColumnKind.Text),
                C("Phone",             ReportColumnKind.Text),
                C("Tier",              ReportColumnKind.Text),
                C("Earned to date",    ReportColumnKind.Number, total: true),
                C("Balance (points)",  ReportColumnKind.Number, total: true),
                C("Balance worth",     ReportColumnKind.Money,  total: true),
                C("Last movement",     ReportColumnKind.Date),
            ],
            rows,
            [
                new ReportKpi("Customers with points", rows.Count.ToString("N0")),
                new ReportKpi("Points outstanding",    summed.Sum(x => x.Balance).ToString("N0")),
                new ReportKpi("Liability if all spent",
                    (summed.Sum(x => x.Balance) * rules.PointValue).ToString("N2")),
            ],
            "Balance worth is the most the shop could be asked to honour at the current point value.");
    }
}
