/*
 * Finds completed sales whose lines match one query as a serial, a document number or a customer
 * phone, then gives each line a warranty state. A first query fetches up to 50 matching lines,
 * newest first, with their sale and any customer. A second query finds which of those lines
 * completed refunds point back to. Both results are then merged in memory against today's local
 * date.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Repairs;

/// <summary>
/// After-sale-service lookup. Given an IMEI/serial, an invoice/document number or a
/// customer phone, find the sale line(s) sold against it with the manufacturer-warranty end.
/// </summary>
public sealed class WarrantyService(IAppDbContext db, IClock clock, PermissionService perms)
{
    public async Task<IReadOnlyList<WarrantyRow>> LookupAsync(string query, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ManageRepairs, ct);
        var q = Guard.Required(query, "IMEI, invoice number or phone");
        // The same input is compared three ways: normalised for serials, upper-cased for document
        // numbers and unchanged for phones.
        var serial = Serials.Normalise(q);
        var doc = q.ToUpperInvariant();

        // The customer join is a left join that ignores query filters, so a sale with no customer
        // or a filtered-out customer still matches. Lines with neither a serial nor a warranty
        // date are excluded, and Take(50) applies after the newest-first ordering.
        var lines = await (from l in db.SaleLines.AsNoTracking()
                           join s in db.Sales.AsNoTracking() on l.SaleId equals s.Id
                           from c in db.Customers.IgnoreQueryFilters().AsNoTracking().Where(c => c.Id == s.CustomerId).DefaultIfEmpty()
                           where s.Status == SaleStatus.Completed && s.Kind == SaleKind.Sale
                                 && (l.SerialNo == serial
                                     || s.DocumentNo == doc
                                     || (c != null && c.Phone == q))
                                 && (l.SerialNo != null || l.WarrantyUntil != null)
                           orderby s.OccurredAtUtc descending
                           select new
                           {
                               l.Id, l.SaleId, s.DocumentNo, s.OccurredAtUtc, s.CustomerName,
                               Phone = c != null ? c.Phone : null, l.Description, l.SerialNo, l.WarrantyUntil
                           }).Take(50).ToListAsync(ct);

        // Lines already refunded are reported as returned.
        var ids = lines.Select(r => r.Id).ToList();
        // An empty result skips the refund query, and the set holds the ids of the original lines
        // that were refunded.
        var returned = ids.Count == 0
            ? new HashSet<Guid>()
            : (await (from l in db.SaleLines.AsNoTracking()
                      join s in db.Sales.AsNoTracking() on l.SaleId equals s.Id
                      where s.Kind == SaleKind.Refund && s.Status == SaleStatus.Completed
                            && l.ReturnOfLineId != null && ids.Contains(l.ReturnOfLineId.Value)
                      select l.ReturnOfLineId!.Value).ToListAsync(ct)).ToHashSet();

        // The local day is UTC now shifted by the report offset.
        var today = DateOnly.FromDateTime(clock.UtcNow + ReportService.LocalOffset);
        return lines.Select(r =>
        {
            // A refund takes precedence over any dates, and a warranty ending today still counts
            // as Active.
            var state = returned.Contains(r.Id) ? WarrantyState.Returned
                      : r.WarrantyUntil is null ? WarrantyState.NoWarranty
                      : r.WarrantyUntil >= today ? WarrantyState.Active
                      : WarrantyState.Expired;
            // For example, a warranty ending 10 March checked on 7 March gives 3. The value turns
            // negative once the warranty has expired and is null when there is no date.
            var days = r.WarrantyUntil is DateOnly d ? d.DayNumber - today.DayNumber : (int?)null;
            return new WarrantyRow(r.SaleId, r.DocumentNo, r.OccurredAtUtc, r.CustomerName, r.Phone,
                r.Description, r.SerialNo, r.WarrantyUntil, state, days);
        }).ToList();
    }
}
