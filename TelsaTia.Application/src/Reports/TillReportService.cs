/*
 * Builds one till report per call. RunAsync checks the basic-reports permission and loads the
 * tenant settings, the session branch and the terminal. It then loads completed sales: those of
 * the open or last closed shift for the two shift reports, or those of the current local day on
 * this terminal for the rest. Cashier names are resolved once and the sales are split into bills
 * and returns. A switch on the key fills the columns, rows and key figures, and PaymentRows
 * supplies the payment table shared by the shift and payments reports. ReportKit adds the totals
 * and header lines before the table is returned.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>
/// Till reports. A till is exactly one terminal, so every report here is scoped to the
/// terminal of the current session. Sales money is read off the sale itself - net-cash,
/// tax, discount and total per bill.
/// </summary>
public sealed class TillReportService(
    IAppDbContext db, ICurrentContext ctx, IClock clock,
    TenantSettingsProvider settings, PermissionService perms, CashService cash)
{
    /// <summary>
    /// The reports this service can run.
    /// </summary>
    public static readonly IReadOnlyList<ReportInfoDto> Catalog =
    [
        new("x-report", "X report (current shift)", "Till", "Sales, returns, discounts and takings so far in this shift."),
        new("last-z", "Z report (last closed shift)", "Till", "Final figures of the last shift closed on this till."),
        new("item-sales", "Item sales today", "Till", "Quantity and value per item sold today on this till."),
        new("payments", "Payments today", "Till", "Cash, card, credit and refunds today on this till."),
        new("cashiers", "Cashier summary today", "Till", "Bills and sales per cashier today on this till."),
        new("returns", "Returns today", "Till", "Every return and refund today on this till."),
        new("hourly", "Hourly sales today", "Till", "Bills and sales per hour today on this till."),
        new("discounts", "Discounts & price edits today", "Till", "Discounts, bill discounts and edited prices today."),
        new("cash-drawer", "Cash in / out today", "Till", "Pickups, drops and expenses recorded at this till today."),
    ];

    private Guid TerminalId =>
        ctx.TerminalId ?? throw new AppException("No till selected.", 400);

    public async Task<ReportTable> RunAsync(string key, CancellationToken ct = default)
    {
        // The permission check runs before the key is validated, so a user without the permission
        // gets a permission failure even for an unknown key.
        await perms.RequireAsync(Permission.ReportsBasic, ct);
        var tenant = await settings.GetAsync(ct);
        var bid = ctx.BranchId;
        // With no branch in the context the branch stays null and the header lines are built
        // without it.
        var branch = bid is { } b ? await db.Branches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == b, ct) : null;
        var terminal = await db.Terminals.AsNoTracking().FirstOrDefaultAsync(t => t.Id == TerminalId, ct);

        // An unknown key is rejected with a not-found error only after the permission check and
        // the branch and terminal loads.
        var cat = Catalog.FirstOrDefault(c => c.Key == key)
                  ?? throw new NotFoundException("Report");

        // If the terminal row is not found, the header shows "?" in place of its code.
        var h = new List<string> { $"Till: {terminal?.Code ?? "?"}" };
        Shift? shift = null;
        List<Sale> sales;

        if (key is "x-report" or "last-z")
        {
            // X takes the open shift of this terminal. Z orders closed shifts by close time,
            // newest first, so the most recently closed one wins.
            shift = (key == "x-report"
                ? await db.Shifts.AsNoTracking()
                    .FirstOrDefaultAsync(sh => sh.TerminalId == TerminalId && sh.Status == ShiftStatus.Open, ct)
                : await db.Shifts.AsNoTracking()
                    .Where(sh => sh.TerminalId == TerminalId && sh.Status == ShiftStatus.Closed)
                    .OrderByDescending(sh => sh.ClosedAtUtc)
                    .FirstOrDefaultAsync(ct))
                    ?? throw new AppException(key == "x-report"
                        ? "There is no open shift on this till."
                        : "No shift has been closed on this till yet.", 400);

            // Shift sales are selected by shift id, not by date, so a shift that runs past
            // midnight reports both days in full.
            sales = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
                .Where(s => s.ShiftId == shift.Id && s.Status == SaleStatus.Completed).ToListAsync(ct);
            // The close time appears only when the shift has one, which is the case for the Z
            // report.
            h.Add($"Shift opened {ReportKit.Dt(shift.OpenedAtUtc)}" +
                  (shift.ClosedAtUtc is { } closed ? $", closed {ReportKit.Dt(closed)}" : ""));
        }
        else
        {
            // The day is the local date of now. Sales are kept when from <= OccurredAtUtc < to, so
            // a sale stamped exactly at `to` falls into the next day.
            var day = DateOnly.FromDateTime(ReportKit.Local(clock.UtcNow));
            var (from, to) = ReportKit.Utc(day, day);
            sales = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
                .Where(s => s.TerminalId == TerminalId && s.OccurredAtUtc >= from && s.OccurredAtUtc < to
                            && s.Status == SaleStatus.Completed).ToListAsync(ct);
            h.Add($"Date: {ReportKit.D(day)}");
        }

        // all users that were on these bills or the shift, so the report can show their names
        var userIds = sales.Select(s => s.CashierId).Append(shift?.CashierId ?? Guid.Empty).Distinct().ToList();
        // Ids with no matching user are absent from this dictionary and show as "?" wherever names
        // are looked up.
        var names = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var kpis = new List<ReportKpi>();
        // Sales of any kind other than Sale or Return appear only in figures summed over all
        // sales, such as the cash total and the payment rows.
        var bills = sales.Where(s => s.Kind == SaleKind.Sale).ToList();
        var returns = sales.Where(s => s.Kind == SaleKind.Return).ToList();

        IReadOnlyList<ReportColumn> columns;
        List<object[]> rows;

        switch (key)
        {
            case "x-report":
            case "last-z":
            {
                var sh = shift!;
                // Net cash is read off each sale, returns included, rather than derived from its
                // payments.
                var cashNet = sales.Sum(s => s.NetCash);
                kpis.Add(new ReportKpi("Cashier", names.GetValueOrDefault(sh.CashierId, "?")));
                kpis.Add(new ReportKpi("Bills", bills.Count.ToString()));
                kpis.Add(new ReportKpi("Gross sales", bills.Sum(s => s.SubTotal).ToString("N2")));
                kpis.Add(new ReportKpi("Discounts", bills.Sum(s => s.DiscountTotal).ToString("N2")));
                // Shows the count and the value together, for example "2 / 15.00".
                kpis.Add(new ReportKpi("Returns", $"{returns.Count} / {returns.Sum(s => s.GrandTotal):N2}"));
                // Return totals are subtracted as positive amounts. For example, bills of 500.00
                // and returns of 15.00 give 485.00. Tax is netted the same way on the next line.
                kpis.Add(new ReportKpi("Net sales", (bills.Sum(s => s.GrandTotal) - returns.Sum(s => s.GrandTotal)).ToString("N2")));
                kpis.Add(new ReportKpi("Tax", (bills.Sum(s => s.TaxTotal) - returns.Sum(s => s.TaxTotal)).ToString("N2")));
                kpis.Add(new ReportKpi("Opening float", sh.OpeningFloat.ToString("N2")));

                // Blind close hides every cash-position figure. It applies only when the tenant
                // has the feature and the user lacks the expected-cash permission.
                var blind = tenant.Has(FeatureFlags.BlindClose)
                            && !await perms.HasAsync(Permission.ShiftViewExpectedCash, ct);

                // Pickups, drops and expenses come from CashService for this shift. The figure is
                // shown only when it is non-zero and blind close is off, but it always feeds the
                // expected-cash sum below.
                var movements = await cash.ShiftEffectAsync(sh.Id, ct);
                if (!blind && movements != 0m)
                    kpis.Add(new ReportKpi("Pickups / drops / expenses", movements.ToString("N2")));

                if (!blind)
                {
                    kpis.Add(new ReportKpi("Cash sales (net)", cashNet.ToString("N2")));
                    // For example, a float of 100.00, net cash of 480.00 and movements of -50.00
                    // give 530.00 expected.
                    kpis.Add(new ReportKpi("Expected in drawer", (sh.OpeningFloat + cashNet + movements).ToString("N2")));
                    // Counted cash and variance are taken as stored on the shift, not recomputed,
                    // and each appears only when it is set.
                    if (sh.DeclaredCash is { } counted)
                        kpis.Add(new ReportKpi("Counted", counted.ToString("N2")));
                    if (sh.Variance is { } variance)
                        kpis.Add(new ReportKpi("Variance", variance.ToString("N2")));
                }

                columns =
                [
                    new ReportColumn("Payment", ReportColumnKind.Text, false),
                    new ReportColumn("Sales", ReportColumnKind.Money, true),
                    new ReportColumn("Refunds", ReportColumnKind.Money, true),
                    new ReportColumn("Net", ReportColumnKind.Money, true),
                ];
                // This is the same table as the payments report, but built from the shift's sales
                // instead of today's, and without the cash row under blind close.
                rows = PaymentRows(sales)
                    .Where(r => !blind || (string)r[0] != ReportEngine.Label(PaymentMethod.Cash))
                    .ToList();
                break;
            }
            case "payments":
                columns =
                [
                    new ReportColumn("Payment", ReportColumnKind.Text, false),
                    new ReportColumn("Sales", ReportColumnKind.Money, true),
                    new ReportColumn("Refunds", ReportColumnKind.Money, true),
                    new ReportColumn("Net", ReportColumnKind.Money, true),
                ];
                rows = PaymentRows(sales);
                break;
            case "cashiers":
                columns =
                [
                    new ReportColumn("Cashier", ReportColumnKind.Text, false),
                    new ReportColumn("Bills", ReportColumnKind.Number, true),
                    new ReportColumn("Returns", ReportColumnKind.Number, true),
                    new ReportColumn("Net sales", ReportColumnKind.Money, true),
                ];
                // Net sales weights each bill's GrandTotal by the sale's Sign, unlike the shift
                // figures, which split bills and returns by Kind.
                rows = sales.GroupBy(s => s.CashierId)
                    .Select(g => new object[]
                    {
                        names.GetValueOrDefault(g.Key, "?"),
                        g.Count(s => s.Kind == SaleKind.Sale),
                        g.Count(s => s.Kind == SaleKind.Return),
                        g.Sum(s => s.Sign * s.GrandTotal),
                    }).ToList();
                break;
            case "hourly":
                columns =
                [
                    new ReportColumn("Hour", ReportColumnKind.Text, false),
                    new ReportColumn("Bills", ReportColumnKind.Number, true),
                    new ReportColumn("Net sales", ReportColumnKind.Money, true),
                ];
                // Hours are grouped by local time. Hours with no sales get no row. For example,
                // key 9 becomes the label "09:00".
                rows = sales.GroupBy(s => ReportKit.Local(s.OccurredAtUtc).Hour)
                    .OrderBy(g => g.Key)
                    .Select(g => new object[]
                    {
                        $"{g.Key:00}:00",
                        g.Count(s => s.Kind == SaleKind.Sale),
                        g.Sum(s => s.Sign * s.GrandTotal),
                    }).ToList();
                break;
            case "cash-drawer":
            {
                // The date is read from the clock again here. The cash movements come from
                // CashService for the whole branch (null when the context has none) and are then
                // narrowed to this terminal by code.
                var today = DateOnly.FromDateTime(ReportKit.Local(clock.UtcNow));
                // Movements with no terminal code are dropped. If the terminal was not found, its
                // code is null, so no movement matches and the report is empty.
                var moves = (await cash.ListAsync(ctx.BranchId, today, today, null, ct))
                    .Where(m => m.TerminalCode != null && m.TerminalCode == terminal?.Code)
                    .ToList();
                columns =
                [
                    new ReportColumn("Time", ReportColumnKind.Text, false),
                    new ReportColumn("Document", ReportColumnKind.Text, false),
                    new ReportColumn("Type", ReportColumnKind.Text, false),
                    new ReportColumn("Category / paid to", ReportColumnKind.Text, false),
                    new ReportColumn("Amount", ReportColumnKind.Money, true),
                    new ReportColumn("Drawer", ReportColumnKind.Money, true),
                ];
                // The category is shown, falling back to the paid-to name when the category is
                // null.
                rows = moves.Select(m => new object[]
                {
                    ReportKit.Local(m.OccurredAtUtc).ToString("HH:mm"), m.DocumentNo, m.Type.ToString(),
                    m.Category ?? m.PaidTo, m.Amount, m.DrawerEffect,
                }).ToList();
                // The net drawer figure is the sum of each movement's drawer effect, taken as
                // recorded.
                kpis.Add(new ReportKpi("Net effect on drawer", moves.Sum(m => m.DrawerEffect).ToString("N2")));
                break;
            }
            case "item-sales":
                columns =
                [
                    new ReportColumn("Item", ReportColumnKind.Text, false),
                    new ReportColumn("Qty", ReportColumnKind.Number, true),
                    new ReportColumn("Amount", ReportColumnKind.Money, true),
                ];
                // Lines are paired with their sale so the sale's Sign can weight quantity and
                // amount. Lines are grouped by product, the description is taken from the first
                // line in each group, and the rows are sorted by amount, largest first.
                rows = sales.SelectMany(s => s.Lines.Select(l => (s, l)))
                    .GroupBy(x => x.l.ProductId)
                    .Select(g => new object[]
                    {
                        g.First().l.Description,
                        g.Sum(x => x.s.Sign * x.l.Quantity),
                        g.Sum(x => x.s.Sign * x.l.LineTotal),
                    })
                    .OrderByDescending(r => (decimal)r[2])
                    .ToList();
                break;
            case "returns":
                columns =
                [
                    new ReportColumn("Time", ReportColumnKind.Text, false),
                    new ReportColumn("Return no", ReportColumnKind.Text, false),
                    new ReportColumn("Item", ReportColumnKind.Text, false),
                    new ReportColumn("Qty", ReportColumnKind.Number, true),
                    new ReportColumn("Amount", ReportColumnKind.Money, true),
                    new ReportColumn("Reason", ReportColumnKind.Text, false),
                ];
                // Returns produce one row per returned line, in time order. Quantity and amount
                // are shown as stored, without applying Sign.
                rows = returns.OrderBy(s => s.OccurredAtUtc)
                    .SelectMany(s => s.Lines.Select(l => new object[]
                    {
                        ReportKit.Local(s.OccurredAtUtc).ToString("HH:mm"), s.DocumentNo, l.Description,
                        l.Quantity, l.LineTotal, s.ReturnReason,
                    }))
                    .ToList();
                break;
            case "discounts":
                columns =
                [
                    new ReportColumn("Bill", ReportColumnKind.Text, false),
                    new ReportColumn("Item", ReportColumnKind.Text, false),
                    new ReportColumn("Type", ReportColumnKind.Text, false),
                    new ReportColumn("Amount", ReportColumnKind.Money, true),
                ];
                // Only bills are scanned. A line can yield up to three rows: a line discount, a
                // share of the bill discount, and a price edit.
                rows = bills.SelectMany(s => s.Lines.SelectMany(l =>
                {
                    var found = new List<object[]>();
                    if (l.DiscountAmount > 0m)
                        found.Add([s.DocumentNo, l.Description, "Line discount", l.DiscountAmount]);
                    if (l.BillDiscount > 0m)
                        found.Add([s.DocumentNo, l.Description, "Bill discount", l.BillDiscount]);
                    // The price-edit amount is (list price minus unit price) times quantity,
                    // rounded to 2 places. For example, 12.50 to 10.00 on 3 units gives 7.50. A
                    // raised price gives a negative amount.
                    if (l.PriceOverridden)
                        found.Add([s.DocumentNo, l.Description, $"Price {l.ListPrice:N2} -> {l.UnitPrice:N2}",
                            Math.Round((l.ListPrice - l.UnitPrice) * l.Quantity, 2)]);
                    return found;
                })).ToList();
                break;
            default:
                throw new NotFoundException("Report");
        }

        // Totals are built by ReportKit from the column definitions and the finished rows, under
        // the label "Total". The generated time and user name come from the clock and the session.
        var headerLines = ReportKit.HeaderLines(tenant, branch);
        return new ReportTable(key, cat.Title, h, columns,
            rows.Select(r => (IReadOnlyList<object>)r).ToList(),
            ReportKit.Totals(columns, rows, "Total"), kpis, headerLines, tenant.ReportFooter,
            clock.UtcNow, ctx.UserName, null);
    }

    // per payment method: takings of sales (cash less change given), refunds of returns, and net
    private static List<object[]> PaymentRows(List<Sale> sales) =>
        sales.SelectMany(s => s.Payments.Select(p => (s, p)))
            .GroupBy(x => x.p.Method)
            .Select(g =>
            {
                // For cash, the change given is subtracted once per bill; Distinct keeps a bill
                // with two cash payments from subtracting it twice. For example, 50.00 tendered
                // with 5.00 change gives 45.00 taken. Other methods subtract no change, even on
                // bills paid partly in cash.
                var taken = g.Where(x => x.s.Kind == SaleKind.Sale).Sum(x => x.p.Amount)
                            - (g.Key == PaymentMethod.Cash
                                ? g.Where(x => x.s.Kind == SaleKind.Sale).Select(x => x.s).Distinct().Sum(s => s.ChangeDue)
                                : 0m);
                // Refunds are the payment amounts recorded on returns, and net is takings minus
                // refunds, one row per payment method present.
                var refunded = g.Where(x => x.s.Kind == SaleKind.Return).Sum(x => x.p.Amount);
                return new object[] { ReportEngine.Label(g.Key), taken, refunded, taken - refunded };
            })
            .ToList();
}
