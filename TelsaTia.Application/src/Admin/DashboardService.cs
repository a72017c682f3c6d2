/*
 * Builds two owner-dashboard read models from completed sales, sale lines, payments, terminals and
 * the tenancy tables. AnalyticsAsync normalises the requested range, loads one sale set and one
 * line set covering both the previous and current windows, then splits them in memory by sale id.
 * Every tile, table and chart is built from those in-memory lists. FleetAsync reads active
 * branches, activated POS tills and today's sales, and builds one pin per branch. Both methods
 * share the local-day mapping (Utc, LocalDay) and the return sign (Sign, NetSold).
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>the owner dashboard, server-side, behind the sales-report permission.
/// <see cref="AnalyticsAsync"/> is the sales picture over an inclusive, day-capped date range
/// (KPIs against the same span of days before it, a daily trend, an hour x weekday heat map,
/// top products, categories off the catalogue, payment mix, branches and cashiers);
/// <see cref="FleetAsync"/> is the live branch-and-till picture (last contact, pending and
/// rejected messages, today's takings). Margin is revenue less tax less cost of the sold
/// quantity and needs ViewCost: without it the Margin tile and the branch margins are zero.</summary>
public sealed class DashboardService(IAppDbContext db, ICurrentContext ctx, IClock clock, PermissionService perms)
{
    /// <summary>the longest range one query is allowed to span; a longer request is cut to
    /// the last <see cref="MaxDays"/> days up to its end.</summary>
    public const int MaxDays = 92;

    /// <summary>one window in UTC. Both ends are LOCAL days, so the bounds are the first
    /// day's local midnight and the local midnight after the last day, mapped back to UTC
    /// (end exclusive).</summary>
    private static (DateTime fromUtc, DateTime toUtc) Utc(DateOnly from, DateOnly to) => (
        DateTime.SpecifyKind(from.ToDateTime(TimeOnly.MinValue) - ReportService.LocalOffset, DateTimeKind.Utc),
        DateTime.SpecifyKind(to.AddDays(1).ToDateTime(TimeOnly.MinValue) - ReportService.LocalOffset, DateTimeKind.Utc));

    /// <summary>
    /// Inverse of the Utc bounds: adding the offset turns an instant into its local calendar day,
    /// so with a +3h offset, 22:30 UTC lands on the next local day.
    /// </summary>
    private static DateOnly LocalDay(DateTime utc) => DateOnly.FromDateTime(utc + ReportService.LocalOffset);

    /// <summary>the sign a sale's money and goods move by -- +1 for a sale, -1 for a return.
    /// Every revenue tile nets returns with it, so a day never reads as bigger because people
    /// returned. Transactions count sales only.</summary>
    internal static int Sign(SaleKind k) => k == SaleKind.SaleReturn ? -1 : 1;

    /// <summary>
    /// Signed sum, so a 100 sale and a 30 return give 70; an empty sequence gives 0.
    /// </summary>
    internal static decimal NetSold(IEnumerable<(SaleKind k, decimal v)> rows) => rows.Sum(r => Sign(r.k) * r.v);

    /// <summary>
    /// No sales gives 0 rather than a division by zero, even when returns alone made net negative;
    /// otherwise 250 over 3 tickets gives 83.33.
    /// </summary>
    internal static decimal AvgBasket(decimal net, int tx) => tx == 0 ? 0 : Math.Round(net / tx, 2);

    public async Task<DashAnalytics> AnalyticsAsync(
        DateOnly from, DateOnly to, Guid? branchId, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ViewSalesReports, ct);
        // Checked once here; every margin figure below is computed only when this is true and is 0
        // otherwise.
        var canMargin = await perms.HasAsync(Permission.ViewCost, ct);

        string? clamp = null;
        // A reversed range is swapped rather than rejected, so the window is the same whichever
        // order the bounds arrive in.
        if (to < from) (from, to) = (to, from);
        if (to.DayNumber - from.DayNumber + 1 > MaxDays)
        {
            // Keeps the end and moves the start, so a 120-day request becomes the 92 days ending
            // on the requested end; clamp carries the notice shown to the user.
            from = to.AddDays(-(MaxDays - 1));
            clamp = $"The range is limited to {MaxDays} days; showing the last {MaxDays} days up to {to:dd MMM yyyy}.";
        }

        var days = to.DayNumber - from.DayNumber + 1;
        var prevTo = from.AddDays(-1);
        // The comparison span has the same length and ends the day before from: a 7-day range
        // compares with the 7 days just before it.
        var prevFrom = prevTo.AddDays(-(days - 1));
        var (curFromUtc, curToUtc) = Utc(from, to);
        // Only the start is needed, because the previous window's end bound equals curFromUtc (the
        // local midnight of from), so the two windows are contiguous.
        var (prevFromUtc, _) = Utc(prevFrom, prevTo);

        // ONE sale query across both windows (the deltas); the current window is split off
        // in memory afterwards.
        var qSales = db.Sales.AsNoTracking()
            .Where(s => s.Status == SaleStatus.Completed && s.OccurredAtUtc >= prevFromUtc && s.OccurredAtUtc < curToUtc);
        if (branchId is { } b) qSales = qSales.Where(s => s.BranchId == b);
        var salesAll = await qSales.Select(s => new { s.Id, s.BranchId, s.Kind, s.GrandTotal, s.OccurredAtUtc, s.CashierId, s.ChangeDue }).ToListAsync(ct);

        // the lines of the same sales, each carrying its sale's id
        var qLines = db.SaleLines.AsNoTracking()
            .Join(db.Sales.AsNoTracking(), l => l.SaleId, s => s.Id, (l, s) => new { l, s })
            .Where(x => x.s.Status == SaleStatus.Completed
                && x.s.OccurredAtUtc >= prevFromUtc && x.s.OccurredAtUtc < curToUtc
                && (branchId == null || x.s.BranchId == branchId));
        // The Id here is the sale's id, not the line's, and the filters repeat the sale query's so
        // that lines can be matched to salesAll by that id.
        var linesAll = await qLines.Select(x => new { x.s.Id, x.l.ProductId, x.l.Description, x.l.Quantity, x.l.LineTotal, x.l.TaxAmount, x.l.UnitCost }).ToListAsync(ct);

        var sales = salesAll.Where(s => s.OccurredAtUtc >= curFromUtc).ToList();
        // Everything before the current start belongs to the previous window, since the query
        // began at prevFromUtc.
        var prev = salesAll.Where(s => s.OccurredAtUtc < curFromUtc).ToList();
        var curIds = sales.Select(s => s.Id).ToHashSet();
        var kindOf = salesAll.ToDictionary(s => s.Id, s => s.Kind);   // line rows fold under their sale's sign

        var linesCur = linesAll.Where(l => curIds.Contains(l.Id)).ToList();
        // Any line of a loaded sale not in the current window is a previous-window line; kindOf
        // below supplies each line's sign.
        var linesPrev = linesAll.Where(l => kindOf.ContainsKey(l.Id) && !curIds.Contains(l.Id)).ToList();

        var curRev = NetSold(sales.Select(s => (s.Kind, s.GrandTotal)));
        var prevRev = NetSold(prev.Select(s => (s.Kind, s.GrandTotal)));
        var curTx = sales.Count(s => s.Kind == SaleKind.Sale);
        var prevTx = prev.Count(s => s.Kind == SaleKind.Sale);
        // Losses add the returns' GrandTotal as stored, with no sign applied, unlike curRev.
        var curLoss = sales.Where(s => s.Kind == SaleKind.SaleReturn).Sum(s => s.GrandTotal);
        var prevLoss = prev.Where(s => s.Kind == SaleKind.SaleReturn).Sum(s => s.GrandTotal);

        // trend: every day in the range, zero-filled, with the matching day of the span before
        var trend = new List<TrendPoint>(days);
        // Index i pairs day i of the range with day i of the previous span, so a day with no sales
        // still gets a zero point.
        for (var i = 0; i < days; i++)
        {
            var d = from.AddDays(i);
            var pd = prevFrom.AddDays(i);
            trend.Add(new TrendPoint(d,
                NetSold(sales.Where(s => LocalDay(s.OccurredAtUtc) == d).Select(s => (s.Kind, s.GrandTotal))),
                sales.Count(s => s.Kind == SaleKind.Sale && LocalDay(s.OccurredAtUtc) == d),
                NetSold(prev.Where(s => LocalDay(s.OccurredAtUtc) == pd).Select(s => (s.Kind, s.GrandTotal)))));
        }

        // heat map: hour x weekday (Mon=0..Sun=6) of SALES on the LOCAL clock
        var heat = new decimal[7, 24];
        // Only sales feed the heat map, so returns do not net out of an hour as they do in
        // revenue.
        foreach (var s in sales.Where(s => s.Kind == SaleKind.Sale))
        {
            var local = s.OccurredAtUtc + ReportService.LocalOffset;
            // DayOfWeek counts Sunday as 0; adding 6 mod 7 shifts Monday to 0 and Sunday to 6.
            heat[((int)local.DayOfWeek + 6) % 7, local.Hour] += s.GrandTotal;
        }

        // categories + top products: the current-window lines joined to the catalogue
        var productIds = linesCur.Select(l => l.ProductId).Distinct().ToList();
        // Only products that appear in current-window lines are fetched; products missing from the
        // catalogue fall back below.
        var prodInfo = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.CategoryId })
            .ToDictionaryAsync(p => p.Id, ct);
        var catNames = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // Grouped by product id, so lines with different descriptions but the same id form one
        // row.
        var linesByProduct = linesCur.GroupBy(l => l.ProductId);

        // A product's dashboard name is the catalogue name, the line's description otherwise;
        // value and quantity follow the ticket's sign.
        var topProducts = linesByProduct
            .Select(g => new NamedAmount(
                prodInfo.TryGetValue(g.Key, out var p) ? p.Name : g.First().Description,
                g.Sum(l => Sign(kindOf[l.Id]) * (l.LineTotal - l.TaxAmount)),
                g.Sum(l => Sign(kindOf[l.Id]) * l.Quantity)))
            .OrderByDescending(x => x.Amount).Take(10).ToList();

        // A line goes under "Uncategorised" when its product is unknown, has no category, or
        // points at a category not in catNames. Grouping by name merges categories that share a
        // name. The eight with the largest net value before tax are kept.
        var categories = linesCur.GroupBy(l =>
                prodInfo.TryGetValue(l.ProductId, out var p) && p.CategoryId is { } cid && catNames.ContainsKey(cid)
                    ? catNames[cid] : "Uncategorised")
            .Select(g => new NamedAmount(g.Key, g.Sum(l => Sign(kindOf[l.Id]) * (l.LineTotal - l.TaxAmount)),
                g.Sum(l => Sign(kindOf[l.Id]) * l.Quantity)))
            .OrderByDescending(x => x.Amount).Take(8).ToList();

        // the tender mix nets returns too: each payment row counts under its sale's sign,
        // and tenders that net to zero drop out.
        var tender = await db.SalePayments.AsNoTracking()
            .Join(db.Sales.AsNoTracking(), p => p.SaleId, s => s.Id, (p, s) => new { p, s })
            .Where(x => x.s.Status == SaleStatus.Completed
                && x.s.OccurredAtUtc >= curFromUtc && x.s.OccurredAtUtc < curToUtc
                && (branchId == null || x.s.BranchId == branchId))
            .Select(x => new { x.s.Kind, x.p.Method, x.p.Amount })
            .ToListAsync(ct);
        // Methods are grouped by their enum name; cash is net of the change given back, and the
        // quantity slot is unused and set to 0.
        var payments = tender
            .GroupBy(p => p.Method.ToString())
            .Select(g => new NamedAmount(g.Key, g.Sum(p => Sign(p.Kind) * p.Amount)
                - (g.Key == nameof(PaymentMethod.Cash) ? sales.Sum(s => s.ChangeDue) : 0), 0))
            .Where(x => x.Amount != 0)
            .OrderByDescending(x => x.Amount).ToList();

        // branches + cashiers (the current window), names off the tenancy tables
        var branchNames = await db.Branches.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        // Unknown branch ids show as "?". The margin of a line with total 120, tax 20, quantity 2
        // and unit cost 30 is 120-20-60=40, negated for a return.
        var branchRows = sales.GroupBy(s => s.BranchId).Select(g =>
        {
            var ids = g.Select(s => s.Id).ToHashSet();
            return new BranchBar(
                g.Key, branchNames.GetValueOrDefault(g.Key, "?"),
                NetSold(g.Select(s => (s.Kind, s.GrandTotal))), g.Count(s => s.Kind == SaleKind.Sale),
                canMargin ? NetSold(linesCur.Where(l => ids.Contains(l.Id)).Select(r => (kindOf[r.Id], r.LineTotal - r.TaxAmount - r.Quantity * r.UnitCost))) : 0);
        }).OrderByDescending(x => x.Net).ToList();

        var userNames = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
        // Cashier average repeats AvgBasket inline: net over sale count, 0 when the cashier has
        // only returns; top 10 by net.
        var cashiers = sales.GroupBy(s => s.CashierId)
            .Select(g => new CashierBar(
                userNames.GetValueOrDefault(g.Key, "?"), NetSold(g.Select(s => (s.Kind, s.GrandTotal))),
                g.Count(s => s.Kind == SaleKind.Sale),
                g.Count(s => s.Kind == SaleKind.Sale) == 0 ? 0 : Math.Round(NetSold(g.Select(s => (s.Kind, s.GrandTotal))) / g.Count(s => s.Kind == SaleKind.Sale), 2)))
            .OrderByDescending(x => x.Net).Take(10).ToList();

        // Items is the signed quantity sum, so returned units reduce it; Margin is a zero pair
        // without ViewCost.
        return new DashAnalytics(from, to, days, canMargin,
            new Kpi(curRev, prevRev), new Kpi(curTx, prevTx), new Kpi(AvgBasket(curRev, curTx), AvgBasket(prevRev, prevTx)),
            new Kpi(linesCur.Sum(l => Sign(kindOf[l.Id]) * l.Quantity), linesPrev.Sum(l => Sign(kindOf[l.Id]) * l.Quantity)),
            new Kpi(curLoss, prevLoss), canMargin
                ? new Kpi(NetSold(linesCur.Select(r => (kindOf[r.Id], r.LineTotal - r.TaxAmount - r.Quantity * r.UnitCost))),
                          NetSold(linesPrev.Select(r => (kindOf[r.Id], r.LineTotal - r.TaxAmount - r.Quantity * r.UnitCost))))
                : new Kpi(0, 0),
            trend, heat, topProducts, categories, payments, branchRows, cashiers, clamp);
    }

    public async Task<FleetStatus> FleetAsync(CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ViewSalesReports, ct);
        var now = clock.UtcNow;
        // Both thresholds come from the clock, so the same data read later can move a till from
        // Online to Stale to Offline.
        var fresh = now.AddMinutes(-5);   // a till seen within five minutes counts as online
        var stale = now.AddMinutes(-60);  // past the hour a till reads as offline

        var branches = await db.Branches.AsNoTracking().Where(b => b.IsActive).OrderBy(b => b.Code).ToListAsync(ct);
        // Only active, activated tills other than browser tills count toward a branch's tills,
        // online counts and message totals.
        var tills = await db.Terminals.AsNoTracking().Where(t => t.IsActive && t.ActivatedAtUtc != null && t.Kind != TerminalKind.Browser).ToListAsync(ct);
        // Keyed by branch, so at most one location row per branch is expected.
        var locs = await db.BranchLocations.AsNoTracking().ToDictionaryAsync(l => l.BranchId, ct);
        // Today is the local day of now, so the window runs from local midnight to the next local
        // midnight; no branch filter applies, and the sales are split per pin below.
        var (fromUtc, toUtc) = Utc(LocalDay(now), LocalDay(now));
        var today = await db.Sales.AsNoTracking()
            .Where(s => s.Status == SaleStatus.Completed && s.OccurredAtUtc >= fromUtc && s.OccurredAtUtc < toUtc)
            .Select(s => new { s.BranchId, s.Kind, s.GrandTotal }).ToListAsync(ct);

        var pins = branches.Select(br =>
        {
            var bt = tills.Where(t => t.BranchId == br.Id).ToList();
            var lastSeen = bt.Count == 0 ? null : bt.Max(t => t.LastSeenAtUtc);
            // Checked in order: no tills; any till seen in the last five minutes; the latest
            // contact within the hour; otherwise Offline, which also covers tills never seen.
            var state = bt.Count == 0 ? BranchLiveState.NoTill
                : bt.Any(t => t.LastSeenAtUtc >= fresh) ? BranchLiveState.Online
                : lastSeen is { } ls && ls >= stale ? BranchLiveState.Stale
                : BranchLiveState.Offline;
            var bs = today.Where(s => s.BranchId == br.Id).ToList();
            // Coordinates are null when the branch has no location row.
            return new BranchPin(br.Id, br.Code, br.Name, locs.GetValueOrDefault(br.Id)?.Latitude, locs.GetValueOrDefault(br.Id)?.Longitude,
                state, bt.Count(t => t.LastSeenAtUtc >= fresh), bt.Count,
                bt.Sum(t => t.PendingMessages), bt.Sum(t => t.RejectedMessages), lastSeen,
                NetSold(bs.Select(s => (s.Kind, s.GrandTotal))), bs.Count(s => s.Kind == SaleKind.Sale));
        }).ToList();

        // Totals come from the pins, so tills at inactive branches are left out of them.
        return new FleetStatus(now, pins,
            pins.Sum(p => p.TillsOnline), pins.Sum(p => p.TillsTotal),
            pins.Sum(p => p.Pending), pins.Sum(p => p.Rejected));
    }
}

/// <summary>
/// Heat is indexed [weekday with Monday 0, local hour 0 to 23]; Clamped is null unless the range
/// was cut to MaxDays.
/// </summary>
public sealed partial record DashAnalytics(
    DateOnly From, DateOnly To, int Days, bool CanMargin,
    Kpi Revenue, Kpi Transactions, Kpi AvgBasket, Kpi Items, Kpi Losses, Kpi Margin,
    IReadOnlyList<TrendPoint> Trend, decimal[,] Heat,
    IReadOnlyList<NamedAmount> TopProducts,
    IReadOnlyList<NamedAmount> Categories, IReadOnlyList<NamedAmount> Payments,
    IReadOnlyList<BranchBar> Branches, IReadOnlyList<CashierBar> Cashiers,
    string? Clamped);

/// <summary>
/// AsOfUtc is the clock reading that the online thresholds were measured against.
/// </summary>
public sealed partial record FleetStatus(
    DateTime AsOfUtc, IReadOnlyList<BranchPin> Branches,
    int TillsOnline, int TillsTotal, int Pending, int Rejected);
