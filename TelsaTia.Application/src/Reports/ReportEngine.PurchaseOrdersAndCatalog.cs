/*
 * Builds purchasing reports as tables of columns, rows and headline figures, and holds the static
 * catalog of every report with its group, description, permission and inputs. PoStatus and
 * FreeItems each load their documents for the requested range, look up supplier names in one batch
 * through SupplierNamesAsync, then turn each document or line into an object array. The order of
 * that array must match the column list passed beside it in the Result. Cells and columns come
 * from the D, C and Pct helpers of ReportKit. The small static helpers at the end flag cashier
 * outliers, net sale lines of their tax, and sum stock movements by type.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static TelsaTia.Application.Reports.ReportKit;

namespace TelsaTia.Application.Reports;

/// <summary>
/// The report engine. <see cref="Catalog"/> is the single source of truth for what exists.
/// </summary>
public sealed partial class ReportEngine
{
    #region Purchasing

    /// <summary>
    /// Lists purchase orders dated within the range, optionally for one supplier, oldest first,
    /// with one row per order, and returns the count of open orders as its only KPI.
    /// </summary>
    private async Task<Result> PoStatus(ReportParams p, CancellationToken ct)
    {
        // Lines are included because the received share and the outstanding quantity are summed
        // from them in memory below. Both ends of the date range are inclusive, and the orders are
        // only read, so no tracking is needed.
        IQueryable<PurchaseOrder> q = _db.PurchaseOrders.AsNoTracking()
            .Include(x => x.Lines)
            .Where(x => x.OrderDate >= p.From && x.OrderDate <= p.To);
        // The supplier filter applies only when SupplierId has a value; otherwise orders from
        // every supplier in the range are listed.
        if (p.SupplierId is { } sid) q = q.Where(x => x.SupplierId == sid);
        // Sorting happens in the database query, so rows come out in order-date order; everything
        // after this line runs in memory on the loaded list.
        var pos = await q.OrderBy(x => x.OrderDate).ToListAsync(ct);

        // One lookup covers all suppliers in the result instead of one per order; a supplier id
        // missing from the lookup shows as "?" in its row.
        var names = await SupplierNamesAsync(pos.Select(x => x.SupplierId), ct);

        var rows = pos.Select(x =>
        {
            // Total ordered quantity across the order's lines, which is the denominator of
            // Received %.
            var ordered = x.Lines.Sum(l => l.Quantity);
            // Each line's received quantity is capped at its ordered quantity, so an over-delivery
            // cannot lift the share past what was ordered. For example, a line ordered 10 and
            // received 12 counts as 10; with a second line ordered 10 and received 5, the order
            // shows 15 of 20.
            var rec = x.Lines.Sum(l => Math.Min(l.ReceivedQuantity, l.Quantity));
            // Eight cells, in the same order as the eight columns below. An order with no expected
            // date gets a null cell. A cancelled or closed order reports 0 still to come, whatever
            // its lines' Outstanding values hold, so nothing is shown as pending on it.
            return new object[]
            {
                D(x.OrderDate), x.DocumentNo, names.GetValueOrDefault(x.SupplierId, "?"),
                x.ExpectedDate is { } e ? D(e) : null! ,
                x.Status.ToString(), x.GrandTotal, Pct(rec, ordered),
                x.Status is PurchaseOrderStatus.Cancelled or PurchaseOrderStatus.Closed
                    ? 0m : x.Lines.Sum(l => l.Outstanding),
            };
        }).ToList();

        // The Open orders KPI counts only orders whose status is Sent or Partial. Cancelled and
        // closed orders, like any other status, appear as rows but are left out of the count. An
        // empty range gives a row list of zero and a count of "0".
        return new Result(new[]
        {
            C("Date", ReportColumnKind.Date), C("PO", ReportColumnKind.Text),
            C("Supplier", ReportColumnKind.Text),
            C("Expected", ReportColumnKind.Date), C("Status", ReportColumnKind.Text),
            C("Value", ReportColumnKind.Money, true),
            C("Received %", ReportColumnKind.Percent),
            C("Qty still to come", ReportColumnKind.Number, true),
        }, rows,
        new[] { new ReportKpi("Open orders", pos.Count(x => x.Status is PurchaseOrderStatus.Sent or PurchaseOrderStatus.Partial).ToString()) });
    }

    /// <summary>
    /// Free goods received from suppliers: paid, free, and what the
    /// free ones were worth at the unit cost.
    /// </summary>
    private async Task<Result> FreeItems(ReportParams p, CancellationToken ct)
    {
        // Lines are requested because rows are built from GRN lines rather than from the notes
        // themselves.
        var grns = await GrnsAsync(p, ct, lines: true);
        // Supplier names are resolved in one batch, as in PoStatus, and unknown ids show as "?".
        var names = await SupplierNamesAsync(grns.Select(g => g.SupplierId), ct);

        // Only lines with a free quantity above zero become rows, so a GRN with no free goods adds
        // nothing and a GRN can add several rows. Free value is free quantity times unit cost,
        // rounded to two places with Math.Round's default round-half-to-even rule. For example, 3
        // free at 4.125 gives 12.375, which rounds to 12.38, and 12.385 would also round to 12.38.
        var rows = grns.SelectMany(g => g.Lines.Where(l => l.FreeQuantity > 0)
            .Select(l => new object[]
            {
                D(g.ReceivedDate), g.DocumentNo, names.GetValueOrDefault(g.SupplierId, "?"),
                l.Description!, l.Quantity, l.FreeQuantity, l.UnitCost,
                Math.Round(l.FreeQuantity * l.UnitCost, 2), l.EffectiveUnitCost,
            })).ToList();

        // Nine columns match the nine cells above, with the line's Quantity shown under Paid qty.
        // This report has no KPIs, so an empty KPI array is passed.
        return new Result(new[]
        {
            C("Received", ReportColumnKind.Date), C("GRN", ReportColumnKind.Text),
            C("Supplier", ReportColumnKind.Text), C("Item", ReportColumnKind.Text),
            C("Paid qty", ReportColumnKind.Number, true), C("Free qty", ReportColumnKind.Number, true),
            C("Unit cost", ReportColumnKind.Money), C("Free value", ReportColumnKind.Money, true),
            C("Effective unit cost", ReportColumnKind.Money),
        }, rows, Array.Empty<ReportKpi>());
    }

    #endregion

    /// <summary>
    /// Each entry gives, in order, the key, title, group, description, required permission and the
    /// inputs the report accepts, combined as flags; NeedsCost:true is set on only some entries. Each
    /// entry carries its own group string, whatever the section comment above it says. So
    /// cash-expenses has group Finance though listed among stock reports, and the excise and
    /// deposit entries have group Liquor under an Industry comment. The po-status entry declares
    /// DateRange and Supplier, which match the From, To and SupplierId values that PoStatus reads.
    /// </summary>
    public static readonly IReadOnlyList<ReportDefinition> Catalog =
    [
        // ---- Sales ----
        new("daily-sales","Daily sales summary","Sales","Bills, returns, discounts, net sales and tax per day.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("sales-by-item","Sales by item","Sales","Quantity and value sold per product, best sellers first.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch | ReportInputs.Category),
        new("sales-by-category","Sales by category","Sales","Net sales per category and sub category with share of total.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("sales-by-cashier","Sales by cashier","Sales","Bills, net sales, discounts, returns and price edits per cashier.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("sales-by-till","Sales by branch & till","Sales","Net sales per branch and till.", ProductPermissions.ReportRead, ReportInputs.DateRange),
        new("sales-by-hour","Sales by hour","Sales","Busy hours: bills and sales per hour of the day.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("sales-by-customer","Sales by customer","Sales","Who buys the most; credit taken; last visit.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("payments","Payment methods","Sales","Cash, card, credit and other takings, net of refunds.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("discounts","Discounts given","Sales","Every line and bill discount with the cashier who gave it.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("returns","Returns & refunds","Sales","Returned items, value, refund method and reason.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("exceptions","Price edits & name edits (audit)","Sales","Lines sold at an edited price or with an edited name.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("cashier-watch","Cashier risk watch","Sales","Discounts, returns, price edits and manager overrides per cashier, compared with the team average - outliers are flagged.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),

        // ---- Finance ----
        new("gross-profit","Gross profit by day","Finance","Net sales, cost of sales, gross profit and margin.", ProductPermissions.ReportFinance, ReportInputs.DateRange | ReportInputs.Branch, NeedsCost:true),
        new("item-profit","Profit by item","Finance","Which products make the money.", ProductPermissions.ReportFinance, ReportInputs.DateRange | ReportInputs.Branch | ReportInputs.Category, NeedsCost:true),
        new("tax","Tax (VAT) summary","Finance","Taxable value and tax per rate, sales less returns.", ProductPermissions.ReportFinance, ReportInputs.DateRange | ReportInputs.Branch),
        new("cash-up","Shift cash-up & variances","Finance","Every shift: float, expected cash, counted cash, variance.", ProductPermissions.ReportFinance, ReportInputs.DateRange | ReportInputs.Branch),
        new("receivables-aging","Customer receivables aging","Finance","What customers owe, by age.", ProductPermissions.ReportFinance, ReportInputs.None),
        new("payables-aging","Supplier payables aging","Finance","What we owe suppliers, by age.", ProductPermissions.ReportFinance, ReportInputs.None),

        // ---- Stock ----
        new("stock-valuation","Stock valuation","Stock","On hand at cost and at selling price per product.", ProductPermissions.ReportStock, ReportInputs.Branch | ReportInputs.Category, NeedsCost:true),
        new("reorder","Reorder / low stock","Stock","Items at or below reorder level with a suggested order quantity.", ProductPermissions.ReportStock, ReportInputs.Branch | ReportInputs.Category | ReportInputs.Supplier),
        new("stock-movement","Stock movement summary","Stock","Opening, received, sold, returned, adjusted and closing stock.", ProductPermissions.ReportStock, ReportInputs.DateRange | ReportInputs.Branch | ReportInputs.Category),
        new("slow-moving","Slow-moving & dead stock","Stock","Stock with no sales in the last N days.", ProductPermissions.ReportStock, ReportInputs.Branch | ReportInputs.Days),
        // Sales velocity, not sales history: it answers "when do I order?".
        new("stock-out-forecast","Stock-out forecast","Stock","From what actually sold in the last N days: how many days until each product runs out, and how much to order to cover the next two weeks.", ProductPermissions.ReportStock, ReportInputs.Branch | ReportInputs.Category | ReportInputs.Supplier | ReportInputs.Days),
        new("transfers","Branch transfers","Stock","Transfers sent, in transit and received, with their value.", ProductPermissions.ReportStock, ReportInputs.DateRange | ReportInputs.Branch),

        // Audit of the transfers themselves, as distinct from the logistics view above.
        new("transfer-discrepancies","Transfer discrepancies","Stock","Lines where less (or more) arrived than was sent, with the reason.", ProductPermissions.ReportStock, ReportInputs.DateRange | ReportInputs.Branch),
        new("price-changes","Price change history","Stock","Every price run: old price, new price, who changed it and when.", ProductPermissions.ReportStock, ReportInputs.DateRange | ReportInputs.Category),

        new("cash-expenses","Cash pickups & expenses","Finance","Money taken out of or put into the drawer, by type and category.", ProductPermissions.ReportFinance, ReportInputs.DateRange | ReportInputs.Branch),
        new("expiry","Expiring batches","Stock","Batches expiring within N days (and already expired).", ProductPermissions.ReportStock, ReportInputs.Branch | ReportInputs.Days),

        // ---- Industry ----
        // Duty on liquor is a statutory figure: the engine does not recompute it at today's
        // duty rates, it reads what was frozen on the bill, so the report reconciles with what
        // was actually charged on the day of the sale.
        new("excise-duty","Excise duty & alcohol sold","Liquor","Units, litres, pure alcohol and the excise duty inside the price, per product, as frozen on each bill (returns taken off).", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("bottle-deposits","Bottle deposits & empties","Liquor","Deposits charged and refunded, the deposit still held for customers, and the empties on hand.", ProductPermissions.ReportStock, ReportInputs.DateRange | ReportInputs.Branch),

        // ---- Electronics ----
        // One row per repair job, so "who is slow and what is stuck" is visible at a glance.
        new("repair-register","Repair jobs received","Electronics","Every device taken in during the period: status, technician, days in the shop, parts, labour and what was billed.", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),
        new("repair-open","Open repairs & overdue","Electronics", "Devices still in the shop today, how long they have been there and which are past the promised date.", ProductPermissions.ReportRead, ReportInputs.Branch),

        // ---- Retail ----
        // Live balances: what members can spend today.
        new("loyalty-balances","Loyalty balances","Retail", "Every customer with points: tier, points earned to date and the balance they can spend, with what the balance is worth.", ProductPermissions.ReportRead, ReportInputs.None),
        // The transaction view: what moved, when, and the bill it came from.
        new("loyalty-ledger","Loyalty points movements","Retail", "Points earned, spent, taken back on returns and adjusted by hand in the period, with the bill they belong to.", ProductPermissions.ReportRead, ReportInputs.DateRange),
        new("serial-sales","IMEI / serial sales register","Electronics", "Each unit sold with its IMEI or serial number, customer and warranty end (returns shown negative).", ProductPermissions.ReportRead, ReportInputs.DateRange | ReportInputs.Branch),

        // ---- Purchasing ----
        new("purchases-by-supplier","Purchases by supplier","Purchasing","GRN value, discounts, free goods and returns per supplier.", ProductPermissions.ReportPurchasing, ReportInputs.DateRange | ReportInputs.Branch),
        new("grn-register","GRN register","Purchasing","Every goods received note with paid and outstanding.", ProductPermissions.ReportPurchasing, ReportInputs.DateRange | ReportInputs.Branch | ReportInputs.Supplier),
        new("po-status","Purchase order status","Purchasing","Open and received orders with the quantity still to come.", ProductPermissions.ReportPurchasing, ReportInputs.DateRange | ReportInputs.Supplier),
        new("free-items","Free items received","Purchasing","Bonus / free quantities from suppliers and their value.", ProductPermissions.ReportPurchasing, ReportInputs.DateRange | ReportInputs.Supplier),
    ];

    /// <summary>
    /// Nine columns for the daily sales summary, in the order its row arrays must follow. Avg bill
    /// is the only one built without the third argument to C.
    /// </summary>
    private static readonly IReadOnlyList<ReportColumn> DailySalesColumns =
    [
        C("Date", ReportColumnKind.Date),
        C("Bills", ReportColumnKind.Number, true),
        C("Returns", ReportColumnKind.Number, true),
        C("Gross sales", ReportColumnKind.Money, true),
        C("Discounts", ReportColumnKind.Money, true),
        C("Returns value", ReportColumnKind.Money, true),
        C("Net sales", ReportColumnKind.Money, true),
        C("Tax", ReportColumnKind.Money, true),
        C("Avg bill", ReportColumnKind.Money),
    ];

    /// <summary>
    /// Pairs a list of loaded sales with a dictionary of products keyed by Guid, so sale lines can
    /// be matched to their products by id.
    /// </summary>
    private sealed record SaleData(List<Sale> Sales, Dictionary<Guid, Product> Products);

    /// <summary>
    /// Fourteen days, the same two-week span that the stock-out-forecast description says the
    /// suggested order will cover.
    /// </summary>
    private const decimal ForecastTargetDays = 14m;

    /// <summary>Flags a cashier whose rate of an exception is well above the team.</summary>
    internal static bool Outlier(decimal mine, decimal team, decimal floor) =>
        mine >= floor && mine > team * 1.5m;

    /// <summary>Net sales value of a set of sale lines: line totals less the tax inside them.</summary>
    internal static decimal Net(IEnumerable<(Sale S, SaleLine L)> xs) =>
        xs.Sum(x => x.L.LineTotal - x.L.TaxAmount);

    /// <summary>Sum of movements of the given kinds in the report range.</summary>
    private static decimal In(MovementType[] types, ref Pass a) =>
        a.inRange.Where(m => types.Contains(m.Type)).Sum(m => m.Quantity);

    /// <summary>
    /// Movement entries with product, type, quantity and a Before flag. In sums Quantity over every
    /// entry whose Type is in the given array, whatever its Before value, and an empty types array
    /// gives 0.
    /// </summary>
    private sealed record Pass(IReadOnlyList<(Guid Product, MovementType Type, decimal Quantity, bool Before)> inRange);

    public partial record struct Result(IReadOnlyList<ReportColumn> Columns, List<object[]> Rows, IReadOnlyList<ReportKpi>? Kpis = null, string? Caption = null);
}
