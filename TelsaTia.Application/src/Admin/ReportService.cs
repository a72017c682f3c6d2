/*
 * Builds back-office reports from synced sales, stock, batch, terminal and shift data, with each
 * local day turned into a UTC range by an offset. The offset is a process-wide default that each
 * async flow can override, and DayRangeUtc reads it for every report. DashboardAsync merges
 * committed sales per branch with terminal heartbeats, low stock, expiring batches and open
 * shifts. SalesAsync pages a sale list, SaleAsync loads one sale with its lines and payments, and
 * ControlledRegisterAsync lists signed quantities for controlled products.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Catalog;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Admin;

/// <summary>
/// 报表：读已同步到云端的数据（日报、control register、过期预警）。
/// 日期边界按配置的时区（默认 UTC+5:30）。
/// </summary>
public sealed class ReportService
{
    public static TimeSpan DefaultOffset { get; private set; } = TimeSpan.FromMinutes(330);
    /// <summary>
    /// An AsyncLocal value stays with the current async flow, so one request's offset doesn't
    /// change the offset seen by other requests.
    /// </summary>
    private static readonly AsyncLocal<TimeSpan?> _requestOffset = new();
    public static TimeSpan LocalOffset => _requestOffset.Value ?? DefaultOffset;

    /// <summary>
    /// Values from -840 to 840 minutes (±14 hours) set the override. Null or an out-of-range value
    /// clears it, so LocalOffset falls back to DefaultOffset.
    /// </summary>
    public static void UseOffsetForThisFlow(int? minutes) =>
        _requestOffset.Value = minutes is >= -840 and <= 840 ? TimeSpan.FromMinutes(minutes.Value) : null;

    /// <summary>
    /// Returns whole minutes or null, and changes no state. "+05:30" is trimmed, loses its plus
    /// sign, parses as 5h30m and gives 330. Blank, unparsable or beyond-14-hour text gives null.
    /// </summary>
    public static int? ParseOffsetMinutes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        if (s.StartsWith('+')) s = s[1..];
        return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts) && Math.Abs(ts.TotalHours) <= 14
            ? (int)ts.TotalMinutes : null;
    }

    /// <summary>
    /// Replaces the default for every flow that has no override of its own.
    /// </summary>
    public static void SetDefaultOffset(int minutes) => DefaultOffset = TimeSpan.FromMinutes(minutes);

    /// <summary>
    /// 接受 "+05:30" 这类时钟格式（±14 小时以内），成功时设为默认时区。
    /// </summary>
    public static bool TryConfigureOffset(string? text)
    {
        // Blank text returns success and keeps the current default. Only text that fails to parse
        // or falls outside the range returns false.
        if (string.IsNullOrWhiteSpace(text)) return true;   // 未配置 = 沿用默认
        var s = text.Trim();
        if (s.StartsWith('+')) s = s[1..];
        return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts) && Math.Abs(ts.TotalHours) <= 14
            ? (DefaultOffset = ts, true).Item2 : false;
    }

    private readonly IAppDbContext _db;
    private readonly IClock _clock;
    private readonly ICurrentContext _ctx;

    public ReportService(IAppDbContext db, IClock clock, ICurrentContext ctx)
    {
        _db = db;
        _clock = clock;
        _ctx = ctx;
    }

    /// <summary>
    /// Local midnight minus the offset gives the UTC start. With +330, day D starts at 18:30 UTC on
    /// the day before D. The end is exactly 24 hours later, and callers use it as an exclusive
    /// bound.
    /// </summary>
    private static (DateTime From, DateTime To) DayRangeUtc(DateOnly day)
    {
        var from = DateTime.SpecifyKind(day.ToDateTime(TimeOnly.MinValue) - LocalOffset, DateTimeKind.Utc);
        return (from, from.AddDays(1));
    }

    /// <summary>
    /// 总店老板的“今日经营概览”：把各门店当天的销售合到一处。
    /// 只算已提交的票；退货按负数并入净额。
    /// </summary>
    public async Task<DashboardModel> DashboardAsync(DateOnly day, CancellationToken ct = default)
    {
        var (from, to) = DayRangeUtc(day);

        // 先把整天的有效销售按门店分组读出来（租户范围由全局过滤生效）。
        var sales = await _db.Sales.AsNoTracking()
            .Where(s => s.OccurredAtUtc >= from && s.OccurredAtUtc < to && s.Status == SaleStatus.Committed)
            .Select(s => new { s.BranchId, s.Kind, s.GrandTotal, s.TaxTotal })
            .ToListAsync(ct);

        var branches = await _db.Branches.AsNoTracking().ToListAsync(ct);
        // Every branch gets a row, even one with no sales, which then shows zeros. Returns lower
        // NetSales and TaxCollected, and the rows are sorted from highest to lowest net.
        var rows = branches.Select(b =>
        {
            var mine = sales.Where(s => s.BranchId == b.Id).ToList();
            return new BranchDaySummary(
                b.Id, b.Name,
                Sales: mine.Count(s => s.Kind == SaleKind.Sale),
                Returns: mine.Count(s => s.Kind == SaleKind.SalesReturn),
                NetSales: mine.Sum(s => s.Kind == SaleKind.SalesReturn ? -s.GrandTotal : s.GrandTotal),
                Tax: mine.Sum(s => s.Kind == SaleKind.SalesReturn ? -s.TaxTotal : s.TaxTotal));
        })
        .OrderByDescending(b => b.NetSales)
        .ToList();

        // “在线”按心跳算：5 分钟内有过心跳算在线。
        var onlineSince = _clock.UtcNow.AddMinutes(-5);
        // Terminals that have never been seen have a null LastSeenAtUtc. They count toward
        // Terminals but never toward Online.
        var terminals = await _db.Terminals.AsNoTracking()
            .Where(t => t.IsActive && t.Kind != TerminalKind.Browser)
            .Select(t => t.LastSeenAtUtc)
            .ToListAsync(ct);

        var lowStock = await _db.Products.AsNoTracking()
            .Where(p => p.TrackStock && p.ReorderLevel > 0)
            .Select(p => new { p.Id, p.ReorderLevel })
            .ToListAsync(ct);
        // On-hand is summed over all balance rows of a product, so the low-stock test uses the
        // total across branches.
        var totals = (await _db.StockBalances.AsNoTracking()
            .Select(b => new { b.ProductId, b.OnHand })
            .ToListAsync(ct))
            .GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.OnHand));
        // A product with no balance row gets 0 from GetValueOrDefault. Because ReorderLevel is
        // above 0, that product always counts as low.
        var lowCount = lowStock.Count(p => totals.GetValueOrDefault(p.Id) <= p.ReorderLevel);

        // A missing tenant row or a null ExpiryAlertDays both fall back to a 30-day window.
        var soonDays = await _db.Tenants.AsNoTracking()
            .Where(t => t.Id == _ctx.TenantId)
            .Select(t => t.ExpiryAlertDays)
            .FirstOrDefaultAsync(ct) ?? Inventory.ExpiryAlertRules.DefaultDays;
        var soon = _clock.Today.AddDays(soonDays);
        // The test has no lower bound, so batches that have already expired are counted along with
        // those expiring within the window.
        var expiring = await _db.Batches.AsNoTracking()
            .Where(b => b.ExpiryDate != null && b.ExpiryDate <= soon)
            .CountAsync(ct);

        // 当前还没结班的收银班次
        var openShifts = await _db.Shifts.AsNoTracking()
            .Where(s => s.Status == ShiftStatus.Open)
            .CountAsync(ct);

        // The top-level Bills counts every committed document, returns included. The per-branch
        // Bills counts only sales.
        return new DashboardModel(
            Day: day,
            NetSales: rows.Sum(r => r.NetSales),
            Transactions: sales.Count,
            Branches: rows,
            TerminalsOnline: terminals.Count(t => t is not null && t >= onlineSince),
            TerminalsTotal: terminals.Count,
            LowStockItems: lowCount,
            ExpiringBatches: expiring,
            OpenShifts: openShifts,
            ExpiryWindowDays: soonDays);
    }

    public async Task<PagedResult<SaleRow>> SalesAsync(Guid? branchId, DateOnly from, DateOnly to, int page,
        CancellationToken ct = default)
    {
        // Pages are 1-based and lower values become 1. Page 3 skips 100 rows and takes 50.
        page = Math.Max(1, page);
        var (f, t) = DayRangeUtc(from);
        var (_, t2) = DayRangeUtc(to);

        // The range runs from the start of `from` to the end of `to`. All sale statuses are
        // included.
        var q = _db.Sales.AsNoTracking().Where(s => s.OccurredAtUtc >= f && s.OccurredAtUtc < t2);
        if (branchId is { } b) q = q.Where(s => s.BranchId == b);

        const int pageSize = 50;
        // The total is counted on the filtered query before paging, so it covers every page.
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(s => s.OccurredAtUtc)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(s => new SaleRow(s.Id, s.DocumentNo, s.OccurredAtUtc,
                _db.Branches.Where(x => x.Id == s.BranchId).Select(x => x.Name).FirstOrDefault() ?? "",
                s.Kind, s.GrandTotal, s.CustomerName, s.ReceivedAtUtc))
            .ToListAsync(ct);

        // A blank branch name in a row means the sale's branch was not found.
        return new PagedResult<SaleRow>(rows, page, pageSize, total);
    }

    /// <summary>
    /// Returns null when no sale has this id.
    /// </summary>
    public async Task<Sale?> SaleAsync(Guid id, CancellationToken ct = default) =>
        await _db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments).FirstOrDefaultAsync(s => s.Id == id, ct);

    /// <summary>
    /// Control register：控制药品的销售/退货登记簿。
    /// </summary>
    public async Task<IReadOnlyList<ControlledDrugRow>> ControlledRegisterAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        var (f, _) = DayRangeUtc(from);
        var (_, t) = DayRangeUtc(to);

        // Maps each controlled product's id to its name. The map filters the sales and supplies
        // each row's product name.
        var controlled = await _db.Products.AsNoTracking().Where(p => p.IsControlled)
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var ids = controlled.Keys.ToList();

        // A committed sale is loaded if any of its lines is controlled. Lines from
        // other products are dropped when the rows are built below.
        var sales = await _db.Sales.AsNoTracking()
            .Include(s => s.Lines)
            .Where(s => s.OccurredAtUtc >= f && s.OccurredAtUtc < t && s.Status == SaleStatus.Committed && s.Lines.Any(l => ids.Contains(l.ProductId)))
            .OrderBy(s => s.OccurredAtUtc)
            .ToListAsync(ct);

        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        // Batch numbers are fetched once for all referenced batches instead of once per line.
        var batchIds = sales.SelectMany(s => s.Lines).Where(l => l.BatchId != null).Select(l => l.BatchId!.Value).Distinct().ToList();
        var batchNos = await _db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.BatchNo, ct);

        // Emits one row per controlled line, in sale-time order. A line with no batch, or a batch
        // that was not found, gets a null BatchNo.
        return sales.SelectMany(s => s.Lines.Where(l => controlled.ContainsKey(l.ProductId)).Select(l => new ControlledDrugRow(
            s.OccurredAtUtc, s.DocumentNo, branches.GetValueOrDefault(s.BranchId, ""), controlled[l.ProductId],
            l.BatchId is { } bid ? batchNos.GetValueOrDefault(bid) : null,
            s.Sign * l.Quantity, s.PrescriptionNo, s.PrescriberName, s.PatientName))).ToList();
    }
}

/// <summary>
/// One register entry per controlled line. SignedQty is the line quantity multiplied by the sale's
/// Sign.
/// </summary>
public sealed partial record ControlledDrugRow(DateTime When, string DocumentNo, string Branch, string ProductName,
    string? BatchNo, decimal SignedQty, string? Prescription, string? Prescriber, string? Patient);
