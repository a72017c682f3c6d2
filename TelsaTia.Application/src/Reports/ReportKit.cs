/*
 * Shared helpers for reports that read a fixed local offset from ReportService on each access and
 * use it to turn local calendar ranges into UTC bounds and UTC timestamps back into till-local
 * days and text. Pct guards against a zero whole. Totals builds a sums row whose cells line up by
 * index with the columns. Column 0 is the label. HeaderLines puts the venue title first, then
 * either the configured lines or the branch details.
 */
using TelsaTia.Application.Admin;
using TelsaTia.Contracts;
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Reports;

/// <summary>
/// Bricks every report is written with.
/// </summary>
public static class ReportKit
{
    /// <summary>
    /// The fixed local offset reports use, so the local day matches the till day.
    /// </summary>
    public static TimeSpan LocalOffset => ReportService.LocalOffset;

    /// <summary>
    /// A local calendar range as the half-open UTC interval that covers it, inclusive of <paramref name="to"/>.
    /// The trap this exists for: <c>CompletedAt &lt;= new DateTime(y,m,d)</c> is midnight, so "till 31 May"
    /// shows sales up to 00:00 on the 31st and silently drops the rest of that day. <c>2026-05-31</c> with a
    /// +01 offset becomes <c>2026-05-30 23:00 – 2026-05-31 23:00</c>.
    /// </summary>
    public static (DateTime FromUtc, DateTime ToUtc) Utc(DateOnly from, DateOnly to) =>
        (DateTime.SpecifyKind(from.ToDateTime(TimeOnly.MinValue) - LocalOffset, DateTimeKind.Utc),
         DateTime.SpecifyKind(to.AddDays(1).ToDateTime(TimeOnly.MinValue) - LocalOffset, DateTimeKind.Utc));

    public static DateTime Local(DateTime utc) => utc + LocalOffset;   // the till day, not the stored one
    /// <summary>
    /// The offset can move a timestamp across midnight: 23:30 UTC with a +01 offset is 00:30 local,
    /// so the day counted is the next date.
    /// </summary>
    public static DateOnly LocalDay(DateTime utc) => DateOnly.FromDateTime(Local(utc));
    public static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    public static string Dt(DateTime utc) => Local(utc).ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// Math.Round here rounds midpoints to even; for example, 25 of 80 gives 31.25.
    /// </summary>
    public static decimal Pct(decimal part, decimal whole) => whole == 0 ? 0 : Math.Round(100m * part / whole, 2);

    /// <summary>
    /// One row of column sums under <paramref name="label"/>, for the columns marked
    /// <see cref="ReportColumn.Total"/>. Only sums what is numeric: the label column and anything else is
    /// left as null and the printer leaves that cell blank.
    /// <para>
    /// Null when nothing in the report is marked or there are no rows, so callers can pass this straight in
    /// without checking.
    /// </para>
    /// </summary>
    public static IReadOnlyList<object?>? Totals(IReadOnlyList<ReportColumn> cols, List<object?[]> rows, string label = "Total")
    {
        if (!cols.Any(c => c.Total) || rows.Count == 0) return null;
        var t = new object?[cols.Count];
        t[0] = label;
        // Starts at 1 because slot 0 holds the label, even if that column is marked Total.
        for (int c = 1; c < cols.Count; c++)
        {
            if (!cols[c].Total) continue;
            decimal sum = 0;
            // Null or non-numeric cells add zero; a double outside decimal range, or NaN, makes
            // the cast throw OverflowException.
            foreach (var r in rows) sum += (r[c]) switch
            {
                decimal d => d,
                int i => i,
                long l => l,
                double f => (decimal)f,
                _ => 0m,
            };
            t[c] = sum;
        }
        return t;
    }

    /// <summary>
    /// The venue block for a report header: the report title (or the venue name), then either the
    /// configured header lines or the branch name, address and phone.
    /// </summary>
    public static IReadOnlyList<string> HeaderLines(Tenant t, Branch? b)
    {
        var lines = new List<string>
        {
            string.IsNullOrWhiteSpace(t.ReportTitle) ? t.Name : t.ReportTitle!,
        };
        // When header lines are configured, the branch details are not shown; trimming also strips
        // a trailing carriage return from Windows line endings.
        if (!string.IsNullOrWhiteSpace(t.ReportHeaderLines))
            lines.AddRange(t.ReportHeaderLines!.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0));
        else if (b != null)
        {
            lines.Add(b.Name);
            if (!string.IsNullOrWhiteSpace(b.Address)) lines.Add(b.Address!);
            if (!string.IsNullOrWhiteSpace(b.Phone)) lines.Add("Tel: " + b.Phone);
        }
        return lines;
    }
}
