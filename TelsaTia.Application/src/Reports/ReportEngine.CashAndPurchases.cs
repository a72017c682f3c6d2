/*
 * Builds three read-only reports, each returned as a Result of column definitions, positional row
 * arrays and a KPI list. The cash report reads movements over a UTC range. The two purchasing
 * reports share GrnsAsync for confirmed goods receipts by received date. They then resolve
 * supplier names in one batch through SupplierNamesAsync. Lookups of names for branches, tills,
 * users and suppliers go through dictionaries, so a missing id yields "?" or null rather than an
 * exception. Each row array is matched to its column list by position, so the two must change
 * together.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using ComC = TelsaTia.Contracts.ReportColumnKind;
using D = TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

/// <summary>The reporting module. None of these reads mutate: a report is a projection over the ledger,
/// never a second place a number is recorded.</summary>
public sealed partial class ReportEngine
{
    // ───────────────────────── Expenses ─────────────────────────

    private async Task<Result> CashExpenses(ReportParams p, CancellationToken ct)
    {
        // The range is half-open: a movement exactly at t is left for the next period.
        var (f, t) = ReportKit.Utc(p.From, p.To);
        // Voided movements are dropped here, so they appear in neither the rows nor any KPI.
        var q = _db.CashMovements.AsNoTracking().Where(m => m.OccurredAtUtc >= f && m.OccurredAtUtc < t && !m.IsVoided);
        // A null BranchId means all branches.
        if (p.BranchId is { } br) q = q.Where(m => m.BranchId == br);
        var rows = await q.OrderBy(m => m.OccurredAtUtc).ToListAsync(ct);

        // Every branch and terminal is loaded, not just the ones the rows reference.
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var tills = await _db.Terminals.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Code, ct);
        // Only creators of the selected rows are looked up; rows with no creator show null under
        // By.
        var users = await UserNamesAsync(rows.Where(m => m.CreatedById.HasValue).Select(m => m.CreatedById!.Value), ct);

        // The twelve values follow the column order below. A null TerminalId shows as "back
        // office", while a till id absent from the lookup shows null. Deposited to is filled only
        // for safe pickups, and falls back to "not yet deposited" when no bank account name is
        // set.
        var data = rows.Select(m => new object?[]
        {
            ReportKit.Dt(m.OccurredAtUtc), m.DocumentNo, branches.GetValueOrDefault(m.BranchId, "?"),
            m.TerminalId is { } tid ? tills.GetValueOrDefault(tid) : "back office",
            m.Type.ToString(), m.CategoryName, m.PaidTo, m.Reference, m.Amount, m.DrawerEffect,
            m.CreatedById is { } uid ? users.GetValueOrDefault(uid) : null,
            m.Type == CashMovementType.SafePickup ? m.BankAccountName ?? "not yet deposited" : null
        }).ToList();

        // Only CashOut counts as an expense, and pickups are totalled separately. For example, a
        // 50 cash out plus a 200 pickup gives Expenses 50.00 and Pickups 200.00. Net drawer effect
        // sums DrawerEffect across every movement type.
        var expenses = rows.Where(m => m.Type == CashMovementType.CashOut).Sum(m => m.Amount);
        var pickups = rows.Where(m => m.Type == CashMovementType.SafePickup).ToList();
        // Undeposited is judged by BankAccountId being null, not by the name shown in the row.
        var undeposited = pickups.Where(m => m.BankAccountId is null).Sum(m => m.Amount);
        return new(
            [C("When", ComC.DateTime), C("Document"), C("Branch"), C("Till"),
                C("Type"), C("Category"), C("Paid to"), C("Reference"),
                C("Amount", ComC.Money, true), C("Drawer effect", ComC.Money, true),
                C("By"), C("Deposited to")],
            data,
            [new ReportKpi("Expenses", expenses.ToString("N2")),
                new ReportKpi("Pickups to safe", pickups.Sum(m => m.Amount).ToString("N2")),
                new ReportKpi("Not yet deposited", undeposited.ToString("N2")),
                new ReportKpi("Net drawer effect", rows.Sum(m => m.DrawerEffect).ToString("N2"))]);
    }

    // ───────────────────────── Purchasing (payable side) ─────────────────────────

    // Confirmed GRNs only, by RECEIPT date — the date the goods hit the books.

    private async Task<List<GoodsReceipt>> GrnsAsync(ReportParams p, CancellationToken ct, bool lines = false)
    {
        // Both ends of the date window are inclusive here, unlike the cash report.
        var q = _db.GoodsReceipts.AsNoTracking().Where(g => g.Status == GrnStatus.Received
            && g.ReceivedDate >= p.From && g.ReceivedDate <= p.To);
        // Lines are loaded only on request; neither report in this class asks for them.
        if (lines) q = q.Include(g => g.Lines);
        if (p.BranchId is { } b) q = q.Where(g => g.BranchId == b);
        if (p.SupplierId is { } sid) q = q.Where(g => g.SupplierId == sid);
        return await q.OrderBy(g => g.ReceivedDate).ThenBy(g => g.CreatedAtUtc).ToListAsync(ct);
    }

    private async Task<Dictionary<Guid, string>> SupplierNamesAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Duplicate ids are sent once. A supplier not found is absent from the result, and callers
        // fall back to "?".
        var set = ids.Distinct().ToArray();
        return await _db.Suppliers.AsNoTracking().Where(s => set.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name, ct);
    }

    private async Task<Result> PurchasesBySupplier(ReportParams p, CancellationToken ct)
    {
        var grns = await GrnsAsync(p, ct);
        // Returns are taken by return date in the same inclusive window, filtered by branch and
        // by supplier.
        var rq = _db.PurchaseReturns.AsNoTracking().Where(r => r.Status == PurchaseReturnStatus.Posted && r.ReturnDate >= p.From && r.ReturnDate <= p.To);
        if (p.BranchId is { } b) rq = rq.Where(r => r.BranchId == b);
        if (p.SupplierId is { } su) rq = rq.Where(r => r.SupplierId == su);
        var rets = await rq.ToListAsync(ct);

        var names = await SupplierNamesAsync(grns.Select(g => g.SupplierId).Concat(rets.Select(r => r.SupplierId)), ct);
        // A supplier appears if it has a GRN or a return in the window. A returns-only supplier
        // shows 0 GRNs and a negative net. Rows are sorted by the last value, net purchases: GRN
        // total 1,000 less returns 150 gives 850.
        var data = grns.Select(g => g.SupplierId).Concat(rets.Select(r => r.SupplierId)).Distinct()
            .Select(sid =>
            {
                var g = grns.Where(x => x.SupplierId == sid).ToList();
                var r = rets.Where(x => x.SupplierId == sid).ToList();
                // Discounts combine line and bill discounts, and tax is combined with other
                // charges.
                return new object?[] { names.GetValueOrDefault(sid, "?"), g.Count, g.Sum(x => x.SubTotal),
                    g.Sum(x => x.LineDiscountTotal + x.BillDiscount), g.Sum(x => x.FreeItemsValue), g.Sum(x => x.TaxAmount + x.OtherCharges), g.Sum(x => x.GrandTotal),
                    r.Sum(x => x.Total), g.Sum(x => x.GrandTotal) - r.Sum(x => x.Total) };
            }).OrderByDescending(r => (decimal)r[8]!).ToList();

        return new(
            [C("Supplier"), C("GRNs", ComC.Number, true), C("Gross", ComC.Money, true),
                C("Discounts", ComC.Money, true), C("Free goods value", ComC.Money, true),
                C("Tax + charges", ComC.Money, true), C("GRN total", ComC.Money, true),
                C("Returns", ComC.Money, true), C("Net purchases", ComC.Money, true)],
            data,
            []);
    }

    private async Task<Result> GrnRegister(ReportParams p, CancellationToken ct)
    {
        var grns = await GrnsAsync(p, ct);
        var names = await SupplierNamesAsync(grns.Select(g => g.SupplierId), ct);

        // Settlement is ALLOCATION-BASED (SupplierAllocation): what has been paid or set off against the
        // GRN. A reversed allocation settles nothing, so it is excluded.
        var ids = grns.Select(g => g.Id).ToList();
        var allocations = await _db.SupplierAllocations.AsNoTracking()
            .Where(a => !a.IsReversed && ids.Contains(a.GoodsReceiptId)).ToListAsync(ct);
        // GRNs with no live allocation are missing from this dictionary, and GetValueOrDefault
        // reads them as 0.
        var settled = allocations.GroupBy(a => a.GoodsReceiptId).ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));

        // Outstanding is GrandTotal minus settled. For example, a 500 GRN with allocations of 200
        // and 100 shows 300 paid and 200 outstanding.
        var data = grns.Select(g => new object?[]
        {
            ReportKit.D(g.ReceivedDate), g.DocumentNo, names.GetValueOrDefault(g.SupplierId, "?"),
            g.SupplierInvoiceNo, g.DueDate is { } due ? ReportKit.D(due) : null,
            g.GrandTotal,
            settled.GetValueOrDefault(g.Id),
            g.GrandTotal - settled.GetValueOrDefault(g.Id)
        }).ToList();
        return new(
            [C("Received", ComC.Date), C("GRN"), C("Supplier"),
                C("Supplier invoice"), C("Due", ComC.Date),
                C("Total", ComC.Money, true), C("Paid / set off", ComC.Money, true),
                C("Outstanding", ComC.Money, true)],
            data,
            []);
    }
}
