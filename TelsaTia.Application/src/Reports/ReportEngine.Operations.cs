/*
 * Builds the open-repairs report by loading every unclosed repair job, optionally for one branch,
 * with the earliest received first, and turning each into a row. Technician names come from a
 * separate lookup of the tenant's users. A single local "today" date drives both the row flag and
 * the overdue total, so the two always agree.
 */
using TelsaTia.Application.Admin;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Repairs;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Reports;

public sealed partial class ReportEngine
{
    /// <summary>
    /// Repairs that are open right now: everything here is work the shop has taken and
    /// not finished. Oldest first: the longest in the shop.
    /// </summary>
    private async Task<Result> RepairOpen(ReportParams p, CancellationToken ct)
    {
        // Parts are eager-loaded without tracking, since the report only reads.
        var open = db.RepairJobs.AsNoTracking().Include(j => j.Parts)
            .Where(j => j.ClosedAtUtc == null);
        if (p.BranchId is { } b) open = open.Where(j => j.BranchId == b);
        var jobs = await open.OrderBy(j => j.ReceivedAtUtc).ToListAsync(ct);
        // Query filters are ignored here, so the tenant restriction is applied by hand.
        var techs = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => u.TenantId == ctx.TenantId)
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // The clock is read once, so every row's age and the date comparisons use the same
        // instant.
        var now = clock.UtcNow;
        // Promised dates are calendar dates, so they are compared against today after the offset
        // is added to UTC.
        var today = DateOnly.FromDateTime(now + ReportService.LocalOffset);
        var rows = new List<object[]>();
        foreach (var j in jobs)
        {
            // Overdue is a property of the row, not a sort order; the "Flag" column carries it.
            var overdue = j.PromisedDate is { } due && due < today;
            // Days are floored, so a job received 3.9 days ago shows 3. A technician id missing
            // from the lookup leaves the name null.
            rows.Add(new object?[]
            {
                j.JobNo, ReportKit.Dt(j.ReceivedAtUtc),
                (decimal)Math.Floor((now - j.ReceivedAtUtc).TotalDays),
                j.CustomerName, j.Phone, $"{j.DeviceBrand} {j.DeviceModel}".Trim(), j.Status.ToString(),
                j.TechnicianId is { } tid ? techs.GetValueOrDefault(tid) : null,
                j.PromisedDate?.ToString("yyyy-MM-dd"), overdue ? "OVERDUE" : "",
                j.Total, j.AdvanceHeld,
            });
        }

        // The overdue total repeats the row rule against the same today.
        return new Result(
            [C("Job"), C("Received", ReportColumnKind.DateTime, false), C("Days in shop", ReportColumnKind.Number, false),
             C("Customer"), C("Phone"), C("Device"), C("Status"), C("Technician"), C("Promised"), C("Flag"),
             C("Quote so far", ReportColumnKind.Money, true), C("Advance held", ReportColumnKind.Money, true)],
            rows,
            [new("Open jobs", jobs.Count.ToString("N0")),
             new("Overdue", jobs.Count(j => j.PromisedDate is { } due && due < today).ToString("N0")),
             new("Ready, waiting for the customer", jobs.Count(j => j.Status == RepairStatus.Ready).ToString("N0")),
             new("Advance held", jobs.Sum(j => j.AdvanceHeld).ToString("N2"))],
            "Oldest first. Overdue means the promised date has passed and the device has not been handed over.");
    }
}
