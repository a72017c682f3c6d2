/*
 * Builds report sheets from a static Catalog. AvailableAsync filters that catalog by the caller's
 * permission flags. RunAsync finds a report by key, enforces its permissions, puts the dates in
 * order, calls the matching builder, and wraps the builder's columns, rows, key figures and note
 * with filter lines, header lines, totals and footer. The sales builders here share
 * LoadSaleLinesAsync, which loads bills and lines for the range and then applies the line-level
 * filters in memory.
 * Each builder returns a Result whose row arrays must line up with its column list position by
 * position.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Purchasing;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Reporting;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>The report catalog and its builders.</summary>
public sealed partial class ReportEngine(IAppDbContext db, ICurrentContext ctx, IClock clock,
    TenantSettingsProvider settings, PermissionService perms, ReceivablesService receivables,
    PayablesService payables, SalesSummaryService summaries)
{
    /// <summary>The catalog, filtered to what the current user may run. Cost reports need
    /// view-cost on top of their own permission.</summary>
    public async Task<IReadOnlyList<ReportDefinition>> AvailableAsync(CancellationToken ct = default)
    {
        var mine = await perms.CurrentAsync(ct);
        // A report is listed only when every bit of its Permission flag is in the caller's set,
        // because the test compares the masked value with the whole flag. Cost reports also need
        // the ViewCost bit.
        return Catalog.Where(r => (mine & r.Permission) == r.Permission
            && (!r.NeedsCost || (mine & Permission.ViewCost) == Permission.ViewCost)).ToList();
    }

    public async Task<ReportTable> RunAsync(string key, ReportParams p, CancellationToken ct = default)
    {
        // Lookup and permission checks come before any data is read. An unknown key and a denied
        // permission both stop the call here.
        var def = Catalog.FirstOrDefault(r => r.Key == key) ?? throw new NotFoundException("Report");
        await perms.RequireAsync(def.Permission, ct);
        if (def.NeedsCost) await perms.RequireAsync(Permission.ViewCost, ct);
        // seeCost is read separately from the cost requirement, so a non-cost report can still
        // show cost columns to a user who holds ViewCost.
        var seeCost = await perms.HasAsync(Permission.ViewCost, ct);

        // Reversed dates are swapped with a record copy rather than rejected, so the range checks
        // below always see From <= To.
        if (p.To < p.From) p = p with { From = p.To, To = p.From };
        // The limit applies to the DayNumber difference: a difference of 400 (401 calendar days)
        // passes, and 401 throws.
        if (p.To.DayNumber - p.From.DayNumber > 400) throw new AppException("Choose a range of 400 days or less.", 400);

        // The switch matches on key, which equals def.Key here. A catalog entry with no builder
        // arm falls to the default and throws NotFound. Item-profit passes showCost true whatever
        // seeCost is, because its definition already required ViewCost.
        var (cols, rows, kpis, note) = key switch
        {
            "daily-sales" => await DailySales(p, ct),
            "sales-by-item" => await SalesByItem(p, seeCost, ct),
            "sales-by-category" => await SalesByCategoryAsync(p, ct),
            "sales-by-cashier" => await SalesByCashier(p, ct),
            "sales-by-till" => await SalesByTill(p, ct),
            "sales-by-hour" => await SalesByHour(p, ct),
            "sales-by-customer" => await SalesByCustomer(p, ct),
            "payments" => await Payments(p, ct),
            "discounts" => await Discounts(p, ct),
            "returns" => await Returns(p, ct),
            "exceptions" => await Exceptions(p, ct),
            "cashier-watch" => await CashierWatch(p, ct),
            "gross-profit" => await GrossProfit(p, ct),
            "item-profit" => await SalesByItem(p, true, ct, profitOnly: true),
            "tax" => await TaxSummary(p, ct),
            "cash-up" => await CashUp(p, ct),
            "receivables-aging" => await ReceivablesAging(ct),
            "payables-aging" => await PayablesAging(ct),
            "stock-valuation" => await StockValuation(p, ct),
            "reorder" => await Reorder(p, seeCost, ct),
            "stock-movement" => await StockMovement(p, ct),
            "slow-moving" => await SlowMoving(p, seeCost, ct),
            "stock-out-forecast" => await StockOutForecast(p, seeCost, ct),
            "excise-duty" => await ExciseDuty(p, ct),
            "bottle-deposits" => await BottleDeposits(p, ct),
            "repair-register" => await RepairRegister(p, ct),
            "repair-open" => await RepairOpen(p, ct),
            "serial-sales" => await SerialSales(p, ct),
            "loyalty-balances" => await LoyaltyBalances(ct),
            "loyalty-ledger" => await LoyaltyLedger(p, ct),
            "expiry" => await Expiry(p, ct),
            "transfers" => await Transfers(p, ct),
            "transfer-discrepancies" => await TransferDiscrepancies(p, ct),
            "price-changes" => await PriceChanges(p, ct),
            "cash-expenses" => await CashExpenses(p, ct),
            "purchases-by-supplier" => await PurchasesBySupplier(p, ct),
            "grn-register" => await GrnRegister(p, ct),
            "po-status" => await PoStatus(p, ct),
            "free-items" => await FreeItems(p, ct),
            _ => throw new NotFoundException("Report"),
        };

        var tenant = await settings.GetAsync(ct);
        // branch stays null when no BranchId was given or the id matches no branch, and the filter
        // line then reads "All branches".
        var branch = p.BranchId is { } bid ? await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bid, ct) : null;
        List<string> filters = [];
        if (def.Inputs.HasFlag(ReportInputs.DateRange)) filters.Add($"{ReportKit.D(p.From)} to {ReportKit.D(p.To)}");
        if (def.Inputs.HasFlag(ReportInputs.Branch)) filters.Add($"Branch: {branch?.Name ?? "All branches"}");
        // A category or supplier id that matches no row interpolates null, which leaves the text
        // after the colon empty.
        if (def.Inputs.HasFlag(ReportInputs.Category) && p.CategoryId is { } cid)
            filters.Add($"Category: {await db.Categories.AsNoTracking().Where(c => c.Id == cid).Select(c => c.Name).FirstOrDefaultAsync(ct)}");
        if (def.Inputs.HasFlag(ReportInputs.Supplier) && p.SupplierId is { } sid)
            filters.Add($"Supplier: {await db.Suppliers.AsNoTracking().Where(s => s.Id == sid).Select(s => s.Name).FirstOrDefaultAsync(ct)}");
        if (def.Inputs.HasFlag(ReportInputs.Days)) filters.Add($"{p.Days} days");

        // Totals are taken from the builder's rows and columns, so they depend on the total flags
        // each builder set on its columns.
        return new ReportTable(def.Key, def.Title, filters, cols, rows.Select(r => (IReadOnlyList<object?>)r).ToList(),
            Totals: ReportKit.Totals(cols, rows, "Total"), Kpis: kpis,
            HeaderLines: ReportKit.HeaderLines(tenant, branch), Footer: tenant.ReportFooter,
            GeneratedAtUtc: clock.UtcNow, GeneratedBy: ctx.UserName, Note: note);
    }

    // ──────────────────────────────────────────────────────────────────── shared

    private record SaleLineData(List<Sale> Sales, List<(Sale Sale, SaleLine Line)> Lines, List<Category> Categories,
        Dictionary<Guid, Product> Products);

    /// <summary>Pulls every sale in range at tenant scope, with its lines and the category list.</summary>
    private async Task<SaleLineData> LoadSaleLinesAsync(ReportParams p, CancellationToken ct, bool withPayments = false)
    {
        // The time window is half-open, FromUtc <= OccurredAtUtc < ToUtc, and only completed
        // sales are loaded. Global query filters are switched off, so every restriction on
        // these reads comes from this Where clause.
        var (fromUtc, toUtc) = ReportKit.Utc(p.From, p.To);
        var sales = await db.Sales.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.TenantId == ctx.TenantId && s.OccurredAtUtc >= fromUtc && s.OccurredAtUtc < toUtc
                && s.Status == SaleStatus.Completed
                && (p.BranchId == null || s.BranchId == p.BranchId))
            .ToListAsync(ct);
        // Lines are fetched in a second query by sale id. byId below can therefore resolve every
        // line's SaleId.
        var ids = sales.Select(s => s.Id).ToList();
        var lines = await db.SaleLines.IgnoreQueryFilters().AsNoTracking()
            .Where(l => ids.Contains(l.SaleId)).ToListAsync(ct);
        var byId = sales.ToDictionary(s => s.Id);
        // The category and supplier filters and the SKU read each line's product.
        var pids = lines.Select(l => l.ProductId).Distinct().ToList();
        Dictionary<Guid, Product> products = await db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(x => pids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        // Category and supplier filters narrow only Lines. Sales keeps every bill matched above,
        // even when all of a bill's lines were filtered out.
        var rows = lines.Select(l => (Sale: byId[l.SaleId], Line: l))
            .Where(t => InCategory(products.GetValueOrDefault(t.Line.ProductId)!, p.CategoryId))
            .Where(t => p.SupplierId == null || products.GetValueOrDefault(t.Line.ProductId)?.DefaultSupplierId == p.SupplierId)
            .ToList();
        var categories = await db.Categories.IgnoreQueryFilters().AsNoTracking().ToListAsync(ct);
        return new SaleLineData(sales, rows, categories, products);
    }

    /// <summary>
    /// A null categoryId matches everything. Otherwise the product must exist and have the id as
    /// either its category or its sub-category.
    /// </summary>
    private static bool InCategory(Product p, Guid? categoryId) =>
        categoryId is not { } id || (p is not null && (p.CategoryId == id || p.SubCategoryId == id));

    /// <summary>Net-of-tax report values for one billed line, signed by the sale.</summary>
    private static (decimal Net, decimal Tax, decimal Cost) Values(Sale s, SaleLine l, bool pricesIncludeTax)
    {
        // Both values are signed by s.Sign. For example, a LineTotal of 115 with TaxAmount 15 and
        // Sign -1 gives Net -100 and Tax -15. Cost is Quantity times UnitCost, signed the same
        // way.
        var net = l.LineTotal - l.TaxAmount;
        return (s.Sign * net, s.Sign * l.TaxAmount, s.Sign * l.Quantity * l.UnitCost);
    }

    /// <summary>Display names for the given user ids.</summary>
    private async Task<Dictionary<Guid, string>> UserNamesAsync(IEnumerable<Guid> ids, CancellationToken ct) =>
        await db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => ids.Contains(u.Id)).Select(u => new { u.Id, u.FullName })
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

    /// <summary>
    /// Columns default to text with no total, so only columns created with total true take part in
    /// the totals row.
    /// </summary>
    private static ReportColumn C(string title, ReportColumnKind kind = ReportColumnKind.Text, bool total = false) => new(title, kind, total);

    // ──────────────────────────────────────────────────────────────────── sales

    private async Task<Result> DailySales(ReportParams p, CancellationToken ct)
    {
        // The inclusive day count is the DayNumber difference plus one. A range of 31 days is
        // built from live sales, and 32 days or more switches to the per-day summaries.
        if (p.To.DayNumber - p.From.DayNumber + 1 > SalesSummaryService.PreferSummaryOverDays) return await DailySalesFromSummary(p, ct);
        var data = await LoadSaleLinesAsync(p, ct);
        // Days are grouped by ReportKit.LocalDay and sorted ascending. Each row's values appear in
        // the order of DailySalesColumns, which the summary version shares.
        var rows = data.Sales.GroupBy(s => ReportKit.LocalDay(s.OccurredAtUtc)).OrderBy(g => g.Key)
            .Select(g =>
            {
                var bills = g.Where(s => s.Kind == SaleKind.Sale).ToList();
                var returns = g.Where(s => s.Kind == SaleKind.Return).ToList();
                var subTotal = bills.Sum(s => s.SubTotal);
                var billDisc = bills.Sum(s => s.DiscountTotal);
                var returnsValue = returns.Sum(s => s.GrandTotal);
                // Net for the day is bill grand totals minus return grand totals. Tax is netted
                // the same way.
                var net = bills.Sum(s => s.GrandTotal) - returnsValue;
                var tax = bills.Sum(s => s.TaxTotal) - returns.Sum(s => s.TaxTotal);
                return new object?[]
                {
                    ReportKit.D(g.Key), bills.Count, returns.Count, subTotal, billDisc, returnsValue, net, tax,
                    bills.Count == 0 ? 0m : Math.Round(bills.Sum(s => s.GrandTotal) / bills.Count, 2),
                };
            }).ToList();
        // The key figures are computed over the whole range, not summed from the rows. The average
        // is the total of bill grand totals divided by the bill count, for example 180 over 3
        // bills giving 60.00, and it is 0 when there are no bills.
        var billCount = data.Sales.Count(s => s.Kind == SaleKind.Sale);
        var netSales = data.Sales.Sum(s => s.Sign * s.GrandTotal);
        return new Result(DailySalesColumns, rows, [
            new("Net sales", netSales.ToString("N2")),
            new("Bills", billCount.ToString("N0")),
            new("Average bill", (billCount == 0 ? 0m
                : data.Sales.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.GrandTotal) / billCount).ToString("N2")),
        ], null);
    }

    /// <summary>The same sheet read from the nightly per-day totals, for ranges past a month.
    /// The note on the sheet says where the figures came from.</summary>
    private async Task<Result> DailySalesFromSummary(ReportParams p, CancellationToken ct)
    {
        // Several summary rows can share one day. They are grouped by Day and added together, so
        // each date appears once.
        var days = await summaries.RangeAsync(p.From, p.To, p.BranchId, ct);
        // The discount column adds line and bill discounts. The average adds ReturnValue back to
        // Net before dividing: for example, Net 900, ReturnValue 100 and 10 bills give 100.00.
        var rows = days.GroupBy(d => d.Day).OrderBy(g => g.Key)
            .Select(g => (object?[])
            [
                ReportKit.D(g.Key), g.Sum(x => x.Bills), g.Sum(x => x.ReturnCount),
                g.Sum(x => x.Gross), g.Sum(x => x.LineDiscount + x.BillDiscount), g.Sum(x => x.ReturnValue),
                g.Sum(x => x.Net), g.Sum(x => x.Tax),
                g.Sum(x => x.Bills) == 0 ? 0m : Math.Round((g.Sum(x => x.Net) + g.Sum(x => x.ReturnValue)) / g.Sum(x => x.Bills), 2),
            ]).ToList();
        var bills = days.Sum(x => x.Bills);
        var net = days.Sum(x => x.Net);
        return new Result(DailySalesColumns, rows, [
            new("Net sales", net.ToString("N2")), new("Bills", bills.ToString("N0")),
            new("Average bill", (bills == 0 ? 0m : (net + days.Sum(x => x.ReturnValue)) / bills).ToString("N2")),
        ], "Read from the nightly per-day totals, which are built from the same sales.");
    }

    private async Task<Result> SalesByItem(ReportParams p, bool showCost, CancellationToken ct, bool profitOnly = false)
    {
        var data = await LoadSaleLinesAsync(p, ct);
        // Rows group on the product's SKU and the name snapshot stored on the line, so a SKU sold
        // under two names produces two rows.
        var rows = data.Lines.GroupBy(t => (SkuSnapshot: data.Products.GetValueOrDefault(t.Line.ProductId)?.Sku, t.Line.Description))
            .Select(g =>
            {
                var v = g.Select(t => Values(t.Sale, t.Line, false)).ToList();
                // Quantity and discount are multiplied by the sale's Sign, like the values from
                // Values, so returned lines reduce the totals.
                var net = v.Sum(t => t.Net); var cost = v.Sum(t => t.Cost); var qty = g.Sum(t => t.Sale.Sign * t.Line.Quantity);
                var disc = g.Sum(t => t.Sale.Sign * t.Line.DiscountAmount);
                // With cost the last two values are cost and profit (net 200, cost 150: 50);
                // without, discount and the returned share of the quantity sold. Rows are then
                // sorted by net, at index 3, from highest to lowest.
                return new object?[]
                {
                    g.Key.SkuSnapshot, g.Key.Description, profitOnly ? null : qty, net,
                    showCost ? cost : disc, showCost ? net - cost
                        : ReportKit.Pct(g.Where(t => t.Sale.Kind == SaleKind.Return).Sum(t => t.Line.Quantity), g.Where(t => t.Sale.Kind == SaleKind.Sale).Sum(t => t.Line.Quantity))
                };
            }).OrderByDescending(r => r[3] as decimal? ?? 0).ToList();
        // The column list is built in the same positions as the row array above. Changing one
        // without the other shifts every later value.
        var cols = new List<ReportColumn>
        {
            C("SKU"), C("Item"), C(profitOnly ? "" : "Qty", ReportColumnKind.Number, total: true),
            C("Net sales", ReportColumnKind.Money, total: true),
        };
        cols.Add(showCost ? C("Cost", ReportColumnKind.Money, total: true) : C("Discount", ReportColumnKind.Money, total: true));
        cols.Add(showCost ? C("Profit", ReportColumnKind.Money, total: true) : C("Return rate", ReportColumnKind.Percent));
        return new Result(cols, rows, null, null);
    }

    private async Task<Result> SalesByCategory(ReportParams p, CancellationToken ct)
    {
        var data = await LoadSaleLinesAsync(p, ct);
        var byId = data.Categories.ToDictionary(c => c.Id);
        // Root climbs ParentId links while the parent is in the loaded list. For example, in
        // Drinks > Soft drinks > Cola, Cola resolves to Drinks. An id that is not in the list
        // gives "(uncategorised)".
        string Root(Guid id)
        {
            var cur = byId.GetValueOrDefault(id);
            while (cur is { ParentId: not null } && byId.TryGetValue(cur.ParentId.Value, out var parent)) cur = parent;
            return cur?.Name ?? "(uncategorised)";
        }
        // Sub returns the category's own name when it has a known parent, and null for a top-level
        // category.
        string? Sub(Guid id) => byId.GetValueOrDefault(id) is { ParentId: not null } c && byId.ContainsKey(c.ParentId.Value) ? c.Name : null;
        var rows = data.Lines.GroupBy(t => data.Products.GetValueOrDefault(t.Line.ProductId)?.CategoryId is { } id ? Root(id) : "(uncategorised)")
            .Select(g =>
            {
                // Each group's second value is the sub-category of its first line only. The last
                // value divides the signed LineTotal minus UnitCost times Quantity by net and
                // rounds to four places: for example, 200 over 500 gives 0.4.
                var net = g.Sum(t => t.Sale.Sign * t.Line.LineTotal);
                return new object?[] { g.Key, g.Select(t => data.Products.GetValueOrDefault(t.Line.ProductId)?.CategoryId is { } id ? Sub(id) : null).FirstOrDefault(), g.Sum(t => t.Sale.Sign * t.Line.Quantity), net, net == 0 ? null : Math.Round(g.Sum(t => t.Sale.Sign * (t.Line.LineTotal - t.Line.UnitCost * t.Line.Quantity)) / net, 4) };
            }).OrderByDescending(r => r[3] as decimal? ?? 0).ToList();
        return new Result([C("Category"), C("Sub-category"), C("Qty", ReportColumnKind.Number, true), C("Net sales", ReportColumnKind.Money, true), C("Approx. profit", ReportColumnKind.Money, true)], rows, null, null);
    }
}
