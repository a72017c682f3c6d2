/*
 * Builds a serial-number table from posted sale lines within a UTC time window and optional
 * branch. One ordered, loaded list feeds both the rows, where return amounts are negated, and the
 * sold and returned counts.
 */
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    /// <summary>Every serial-bearing line — the customer behind an IMEI — with its warranty date and sale/return amount.</summary>
    public async Task<Result> SerialSales(ReportParams p, CancellationToken ct)
    {
        var (fromUtc, toUtc) = ReportKit.Utc(p.From, p.To);
        // The window is half-open, so a sale stamped exactly at fromUtc is included but one at
        // toUtc is not.
        var q = from l in _db.SaleLines.AsNoTracking()
                join s in _db.Sales.AsNoTracking() on l.SaleId equals s.Id
                where l.SerialNo != null && s.Status == SaleStatus.Posted
                      && s.OccurredAtUtc >= fromUtc && s.OccurredAtUtc < toUtc
                select new { s.OccurredAtUtc, s.DocumentNo, s.CustomerName, s.Kind, s.BranchId,
                             l.Description, l.SerialNo, l.WarrantyUntil, l.LineTotal };
        // This is composed onto the query before ordering, so the branch filter runs in the
        // database.
        if (p.BranchId is { } b) q = q.Where(x => x.BranchId == b);

        var list = await q.OrderBy(x => x.OccurredAtUtc).ToListAsync(ct);
        // Negating returns lets the summed Amount net them out; a 500 sale plus its 500 return
        // totals 0.
        var rs = list.Select(x => new object[]
        {
            ReportKit.Dt(x.OccurredAtUtc), x.DocumentNo, x.Description, x.SerialNo, x.CustomerName,
            x.WarrantyUntil?.ToString("yyyy-MM-dd"), x.Kind == SaleKind.Return ? -x.LineTotal : x.LineTotal
        }).ToList();

        // The counts tally lines of each kind, not quantities; a line of any other kind lands in
        // neither.
        return new Result(
            new[] { C("Time", ReportColumnKind.Date), C("Document"), C("Item"), C("IMEI / serial"),
                    C("Customer"), C("Warranty to"), C("Amount", ReportColumnKind.Money, total: true) },
            rs,
            new[]
            {
                new ReportKpi("Units sold", list.Count(x => x.Kind == SaleKind.Sale).ToString("N0")),
                new ReportKpi("Units returned", list.Count(x => x.Kind == SaleKind.Return).ToString("N0")),
            },
            null);
    }
}
