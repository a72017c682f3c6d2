/*
 * Builds two tenant reports: a list of repair jobs and a net-sales breakdown by category and
 * sub-category. Each method loads untracked data from _db, turns each record or group into an
 * object array, and returns it with a column list, KPI strings and an optional note. The cell
 * order in each array must match its column list. Open repair jobs are aged against the clock's
 * current time. The category report relies on the class helpers LoadSalesAsync, NetExTax, NetQty
 * and CategoryPair.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Repairs;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    private async Task<Result> RepairRegister(ReportParams p, CancellationToken ct)
    {
        // Jobs are kept when received on or after the start and strictly before the end, so a job
        // received exactly at the end falls outside.
        var (fromUtc, toUtc) = ReportKit.Utc(p.From, p.To);
        var q = _db.RepairJobs.AsNoTracking()
            .Include(j => j.Parts)
            .Where(j => j.ReceivedAtUtc >= fromUtc && j.ReceivedAtUtc < toUtc);
        // A null branch leaves the query across all branches.
        if (p.BranchId is Guid b) q = q.Where(j => j.BranchId == b);
        var jobs = await q.OrderBy(j => j.ReceivedAtUtc).ToListAsync(ct);

        // Global query filters are bypassed, so the explicit TenantId check is what keeps the
        // lookup to this tenant. A technician id that is not found gives a null cell.
        var users = await _db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => u.TenantId == _ctx.TenantId)
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var now = _clock.UtcNow;
        var rows = new List<object[]>();
        foreach (var job in jobs)
        {
            // A job with no close time is aged to now. For example, one received 36 hours ago and
            // still open shows 1.5.
            var days = Math.Round(((job.ClosedAtUtc ?? now) - job.ReceivedAtUtc).TotalDays, 1);
            var device = $"{job.DeviceBrand} {job.DeviceModel}".Trim();
            // The last cell shows Warranty first, then the invoice number, then an empty string.
            rows.Add(new object[]
            {
                job.JobNo,
                ReportKit.Dt(job.ReceivedAtUtc),
                job.CustomerName,
                device,
                job.Imei,
                job.Status.ToString(),
                job.TechnicianId is Guid techId ? users.GetValueOrDefault(techId) : null,
                (decimal)days,
                job.PartsTotal,
                job.LabourCharge,
                job.Total,
                job.IsWarranty ? "Warranty" : job.SaleDocumentNo ?? "",
            });
        }

        // A job counts as billed when it has a sale document number. Repair revenue sums Total
        // over these jobs only.
        var billed = jobs.Where(j => j.SaleDocumentNo != null).ToList();
        // If no job is closed, the average is shown as 0.0, because Average would throw on an
        // empty list.
        var closed = jobs.Where(j => j.ClosedAtUtc != null).ToList();

        return new Result(
            [
                C("Job", ReportColumnKind.Text, false),
                C("Received", ReportColumnKind.DateTime, false),
                C("Customer", ReportColumnKind.Text, false),
                C("Device", ReportColumnKind.Text, false),
                C("IMEI", ReportColumnKind.Text, false),
                C("Status", ReportColumnKind.Text, false),
                C("Technician", ReportColumnKind.Text, false),
                C("Days", ReportColumnKind.Number, false),
                C("Parts", ReportColumnKind.Money, true),
                C("Labour", ReportColumnKind.Money, true),
                C("Total", ReportColumnKind.Money, true),
                C("Invoice / warranty", ReportColumnKind.Text, false),
            ],
            rows,
            [
                new ReportKpi("Jobs received", jobs.Count.ToString("N0")),
                new ReportKpi("Still open", jobs.Count(j => j.ClosedAtUtc == null).ToString("N0")),
                new ReportKpi("Billed repairs", billed.Count.ToString("N0")),
                new ReportKpi("Repair revenue", billed.Sum(j => j.Total).ToString("N2")),
                new ReportKpi("Warranty repairs", jobs.Count(j => j.IsWarranty).ToString("N0")),
                new ReportKpi("Average days to close",
                    (closed.Count == 0 ? 0d : Math.Round(closed.Average(j => (j.ClosedAtUtc!.Value - j.ReceivedAtUtc).TotalDays), 1)).ToString("N1")),
            ],
            "Jobs are listed by the day the device was received. Total is parts plus labour (nothing for a warranty repair).");
    }

    private async Task<Result> SalesByCategoryAsync(ReportParams p, CancellationToken ct)
    {
        var tenant = await _tenants.GetAsync(ct);
        var data = await LoadSalesAsync(p, ct, false);
        // Category names are limited to the tenant by the explicit TenantId check, because query
        // filters are ignored.
        var cats = await _db.Categories.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.TenantId == _ctx.TenantId)
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        var lines = data.Sales.SelectMany(s => s.Lines.Select(l => (Sale: s, Line: l))).ToList();
        // The grand total covers every line, so the rounded group shares add up to about 100.
        var total = lines.Sum(x => NetExTax(x.Sale, x.Line, tenant));

        // Rows are ordered by category name, then by net sales from highest to lowest.
        var rows = lines
            .GroupBy(x => CategoryPair(x.Line, data, cats))
            .Select(g =>
            {
                // Each group's share is net over total times 100, rounded to one place. For
                // example, 250 of 1000 gives 25.0. A zero total gives 0.
                var net = g.Sum(x => NetExTax(x.Sale, x.Line, tenant));
                return new object[]
                {
                    g.Key.Item1,
                    g.Key.Item2,
                    g.Sum(x => NetQty(x.Sale, x.Line)),
                    net,
                    total == 0 ? 0m : Math.Round(net / total * 100m, 1),
                };
            })
            .OrderBy(r => (string)r[0])
            .ThenByDescending(r => (decimal)r[3])
            .ToList();

        // Only the grand total is reported as a KPI, and no footnote is given.
        return new Result(
            [
                C("Category", ReportColumnKind.Text, false),
                C("Sub category", ReportColumnKind.Text, false),
                C("Net qty", ReportColumnKind.Number, true),
                C("Net sales (ex tax)", ReportColumnKind.Money, true),
                C("Share %", ReportColumnKind.Percent, false),
            ],
            rows,
            [new ReportKpi("Net sales (ex tax)", total.ToString("N2"))],
            null);
    }

    /// <summary>A line's value net of tax, signed by its sale.</summary>
    private static decimal NetExTax(Sale s, SaleLine l, Tenant t) => Values(s, l, t.PricesIncludeTax).Net;

    /// <summary>A line's quantity, signed by its sale.</summary>
    private static decimal NetQty(Sale s, SaleLine l) => s.Sign * l.Quantity;

    /// <summary>The category and sub-category names of a line's product.</summary>
    private static (string, string?) CategoryPair(SaleLine l, SaleData d, Dictionary<Guid, string> cats)
    {
        var pr = d.Products.GetValueOrDefault(l.ProductId);
        return (pr?.CategoryId is { } c ? cats.GetValueOrDefault(c) ?? "(uncategorised)" : "(uncategorised)",
                pr?.SubCategoryId is { } sc ? cats.GetValueOrDefault(sc) : null);
    }
}
