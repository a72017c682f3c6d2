/*
 * Builds and reads one summary row per branch and local day from completed sales and non-voided
 * cash movements. BuildAsync loads a range's sales, cash movements and stored rows, assigns fresh
 * totals through Row, removes stored rows that nothing touched, and saves once. RangeAsync reads a
 * per-tenant built-through mark from SyncStates, builds the days after it, advances the mark to at
 * most yesterday and then queries the rows. CatchUpAsync rebuilds a trailing window and advances
 * the same mark. Row and BuildAsync share the byKey map and a single "now" stamp, which tells rows
 * written in this run from older ones.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Reporting;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Sync;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>
/// Maintains one <see cref="SalesDailySummary"/> row per branch and day — gross, net, tax, cost,
/// profit, bill counts and tender mix, written by <see cref="BuildAsync"/> and read by every
/// report as an indexed range scan.
///
/// <b>Completeness.</b> A bill synced after its day was last built leaves the daily row short
/// until that day is built again. <see cref="RangeAsync"/> builds every day after the tenant's
/// built-through mark and always rebuilds today, and <see cref="CatchUpAsync"/> re-walks the
/// recent tail.
/// </summary>
public sealed class SalesSummaryService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;

    public const int PreferSummaryOverDays = 31;

    public SalesSummaryService(IAppDbContext db, ICurrentContext ctx, IClock clock)
    {
        _db = db;
        _ctx = ctx;
        _clock = clock;
    }

    /// <summary>The dashboard's "today" — a date, so the shop's offset rather than any machine's.</summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.UtcNow + ReportKit.LocalOffset);

    /// <summary>Recomputes every day in <c>[from, to]</c> that has sales, for this tenant.</summary>
    /// <remarks>
    /// Idempotent by construction: each day's row is assigned, never accumulated, so building
    /// again afterwards produces the same numbers rather than double-counting. Days with sales but
    /// no existing row are inserted; days that lost all their sales are removed rather than left
    /// as stale yesterday in the report.
    /// </remarks>
    public async Task<int> BuildAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Swap rather than reject: the admin can legitimately follow a "from" with a smaller "to"
        // while both form fields are momentarily valid, and a 500 for that is not a useful answer.
        if (to < from) (from, to) = (to, from);
        // The sales and cash queries below treat this pair as a half-open window: the start is
        // included and the end is excluded.
        var (utcFrom, utcTo) = ReportKit.Utc(from, to);

        // Completed sales only.
        var sales = await _db.Sales.AsNoTracking()
            .Include(s => s.Lines)
            .Include(s => s.Payments)
            .Where(s => s.OccurredAtUtc >= utcFrom && s.OccurredAtUtc < utcTo && s.Status == SaleStatus.Completed)
            .ToListAsync(ct);

        var cash = await _db.CashMovements.AsNoTracking()
            .Where(m => m.OccurredAtUtc >= utcFrom && m.OccurredAtUtc < utcTo && !m.IsVoided)
            .ToListAsync(ct);

        // These rows are tracked, unlike the source data, so the assignments and Remove calls
        // below are written by SaveChangesAsync.
        var existing = await _db.SalesDailySummaries.Where(x => x.Day >= from && x.Day <= to).ToListAsync(ct);
        // ToDictionary throws if two stored rows share a branch and day, so this relies on there
        // being at most one row per key.
        var byKey = existing.ToDictionary(x => (x.BranchId, x.Day));
        var touched = new HashSet<(Guid BranchId, DateOnly Day)>();
        // Captured once, because Row compares each row's BuiltAtUtc to this exact value to decide
        // whether to clear it.
        var now = _clock.UtcNow;

        // Grouping uses the local day, so a sale close to midnight UTC can be counted on a
        // different day from its UTC date.
        foreach (var group in sales.GroupBy(s => (s.BranchId, Day: ReportKit.LocalDay(s.OccurredAtUtc))))
        {
            var key = (group.Key.BranchId, group.Key.Day);
            touched.Add(key);
            var r = Row(byKey, key, now);

            var positive = group.Where(s => s.Kind == SaleKind.Sale).ToList();
            var negative = group.Where(s => s.Kind == SaleKind.Return).ToList();

            r.Bills = positive.Count;
            r.Gross = positive.Sum(s => s.SubTotal);
            r.LineDiscount = positive.Sum(s => s.DiscountTotal - s.BillDiscountTotal);
            r.BillDiscount = positive.Sum(s => s.BillDiscountTotal);
            r.ReturnCount = negative.Count;
            r.ReturnValue = negative.Sum(s => s.GrandTotal);
            // Example: sales with grand totals 100 and 50 plus one return of 30 give Net 120.
            r.Net = positive.Sum(s => s.GrandTotal) - r.ReturnValue;
            r.Tax = positive.Sum(s => s.TaxTotal) - negative.Sum(s => s.TaxTotal);
            // Kept signed (a return's cost is negative), so the stored day agrees with the payment split below.
            r.Cost = group.Sum(s => s.Sign * s.Lines.Sum(l => l.Quantity * l.UnitCost));
            // Profit = net revenue − the cost we said we bought the goods for. A return reverses
            // item cost, so include both sides; otherwise profit margin is inflated by returns.
            r.Profit = r.Net - r.Tax - r.Cost;
            // Counts line records across the whole group, returns included, not item quantities.
            r.Items = group.Sum(s => s.Lines.Count);

            // Each payment carries its sale's Sign, so refunds on returns reduce the tender
            // totals.
            var receipts = group.SelectMany(s => s.Payments.Select(p => (s.Sign, p))).ToList();
            r.Cash = receipts.Where(x => x.p.Method == PaymentMethod.Cash).Sum(x => x.Sign * x.p.Amount);
            // Change handed back leaves the drawer, so it comes off the cash tendered.
            r.Cash -= positive.Sum(s => s.ChangeDue);
            r.Card = receipts.Where(x => x.p.Method == PaymentMethod.Card).Sum(x => x.Sign * x.p.Amount);
            r.Credit = receipts.Where(x => x.p.Method == PaymentMethod.Credit).Sum(x => x.Sign * x.p.Amount);
            // This column catches every method other than cash, card and credit, so the four
            // columns together cover every payment.
            r.Other = receipts.Where(x => x.p.Method != PaymentMethod.Cash && x.p.Method != PaymentMethod.Card && x.p.Method != PaymentMethod.Credit)
                              .Sum(x => x.Sign * x.p.Amount);
        }

        // A day that has only cash movements still gets a row; its sales figures are zero, either
        // from Clear or from a new object.
        foreach (var group in cash.GroupBy(m => (m.BranchId, Day: ReportKit.LocalDay(m.OccurredAtUtc))))
        {
            var key = (group.Key.BranchId, group.Key.Day);
            touched.Add(key);
            // For a row that the sales pass wrote, BuiltAtUtc already equals now, so Row returns
            // it without clearing and only CashMovements is set.
            Row(byKey, key, now).CashMovements = group.Sum(m => m.DrawerEffect);
        }

        // Days left with nothing go too — building a range whose day lost its last sale
        // shouldn't leave yesterday's numbers sitting in the report.
        foreach (var stale in existing.Where(x => !touched.Contains((x.BranchId, x.Day))))
            _db.SalesDailySummaries.Remove(stale);

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Two tills built the same missing day at once — both inserted a row and the loser
            // hit the unique index. Nothing in this range was saved, so leave the tracker in a
            // state the next query won't trip over and let the caller see that the build failed.
            _db.ClearTracking();
            throw;
        }
        // The count is the branch-days given a row; removed rows are not included.
        return touched.Count;
    }

    /// <summary>
    /// Read path for the report's range endpoint.
    /// Reads <c>sales_daily_summaries</c>, first building the days after the built-through mark
    /// and always rebuilding today when the range reaches it.
    /// </summary>
    public async Task<IReadOnlyList<SalesDailySummary>> RangeAsync(DateOnly from, DateOnly to, Guid? branchId = null, CancellationToken ct = default)
    {
        if (to < from) (from, to) = (to, from);

        var today = Today;

        var builtTo = await BuiltThroughAsync(ct);
        // Example: with the mark on the 10th and from on the 5th, building starts on the 11th. If
        // the mark is absent, building starts at from; if it is earlier than from, building starts
        // the day after the mark, so no day before from is passed over.
        var buildFrom = builtTo is { } t ? t.AddDays(1) : from;
        // Capped at today so that future days are never built.
        var buildTo = to < today ? to : today;
        if (buildFrom <= buildTo)
        {
            await BuildAsync(buildFrom, buildTo, ct);
            // Example: today is the 20th and the range is the 5th to the 20th. The 11th to the
            // 20th are built, but the mark stops at the 19th, so today is rebuilt on every read.
            await SetBuiltThroughAsync(buildTo < today ? buildTo : today.AddDays(-1), ct);
        }
        else if (to >= today)
        {
            // Every earlier day in the range is already covered by the mark, so only today is
            // refreshed.
            await BuildAsync(today, today, ct);
        }

        // The read runs after any build, so it sees the saved rows.
        var q = _db.SalesDailySummaries.AsNoTracking().Where(x => x.Day >= from && x.Day <= to);
        if (branchId is { } id) q = q.Where(x => x.BranchId == id);
        return await q.OrderBy(x => x.Day).ToListAsync(ct);
    }

    public async Task<int> CatchUpAsync(int days = 7, CancellationToken ct = default)
    {
        var today = Today;
        // Math.Max keeps at least yesterday and today. With the default of 7, the window runs from
        // today minus 7 to today, which is eight days.
        var count = await BuildAsync(today.AddDays(-Math.Max(1, days)), today, ct);
        // The mark moves to yesterday even when it lay earlier than the window's start.
        await SetBuiltThroughAsync(today.AddDays(-1), ct);
        return count;
    }

    /// <summary>
    /// One key per tenant; the N format writes the id as 32 hex digits with no hyphens.
    /// </summary>
    private string WatermarkKey => $"summary.builtthrough.{_ctx.TenantId:N}";

    private async Task<DateOnly?> BuiltThroughAsync(CancellationToken ct)
    {
        var row = await _db.SyncStates.AsNoTracking().FirstOrDefaultAsync(s => s.Key == WatermarkKey, ct);
        // A missing row or a value that cannot be parsed yields null, which RangeAsync treats as
        // nothing built.
        return row is not null && DateOnly.TryParse(row.Value, out var day) ? day : null;
    }

    private async Task SetBuiltThroughAsync(DateOnly day, CancellationToken ct)
    {
        var current = await BuiltThroughAsync(ct);
        // The mark only moves forward, so an equal or later stored mark leaves it unchanged and
        // saves nothing.
        if (current is { } t && t >= day) return;

        // Read again with tracking so that the change to Value is saved; BuiltThroughAsync reads
        // without tracking.
        var row = await _db.SyncStates.FirstOrDefaultAsync(s => s.Key == WatermarkKey, ct);
        if (row is null) _db.SyncStates.Add(new SyncState { Key = WatermarkKey, Value = day.ToString("yyyy-MM-dd") });
        else row.Value = day.ToString("yyyy-MM-dd");
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { _db.ClearTracking(); } // losing the race just rebuilds the mark next time
    }

    /// <summary>
    /// Returns the row for a key. A row already loaded or created is reused, a row from an earlier
    /// build is cleared first, and otherwise a new row is inserted.
    /// </summary>
    private SalesDailySummary Row(Dictionary<(Guid, DateOnly), SalesDailySummary> byKey, (Guid BranchId, DateOnly Day) key, DateTime now)
    {
        if (byKey.TryGetValue(key, out var row))
        {
            // Built already this run — the cash-movement pass folds into the row the sales pass
            // wrote instead of clobbering it. A row from an earlier build is cleared first.
            if (row.BuiltAtUtc != now) Clear(row, now);
            return row;
        }

        row = new SalesDailySummary { TenantId = _ctx.TenantId, BranchId = key.BranchId, Day = key.Day, BuiltAtUtc = now };
        _db.SalesDailySummaries.Add(row);
        // Registered here so the cash pass reuses this row. It is not in existing, so it is never
        // removed as stale.
        byKey[key] = row;
        return row;
    }

    // Assigned rather than accumulated; see BuildAsync.
    private static void Clear(SalesDailySummary row, DateTime now)
    {
        row.ReturnCount = row.Items = row.Bills = 0;
        row.Gross = row.LineDiscount = row.BillDiscount = row.Net = row.Tax = 0m;
        row.ReturnValue = row.Profit = row.Cost = 0m;
        row.Cash = row.Card = row.Credit = row.Other = row.CashMovements = 0m;
        // Stamping now makes later Row calls for the same key in this run return the row without
        // clearing it again.
        row.BuiltAtUtc = now;
    }
}
