/*
 * Builds per-tenant expiry and low-stock reports, stores the alert settings on the tenant row, and
 * queues a digest e-mail from that report. ReportAsync reads the rules, puts each dated stock row
 * into an expiry band and, when the rules ask for it, adds LowStockAsync's list. SendAsync runs
 * that report across all shops, renders it with BuildEmail and queues one copy per recipient. It
 * records the send date on the tenant, so SendDailyDigestAsync sends at most once per day. The two
 * entry points that change state (SaveRulesAsync and SendNowAsync) check the stock-manage
 * permission first, and the scheduled daily pass does not.
 */
namespace TelsaTia.Application.Inventory;

using System.Net;
using System.Net.Mail;
using System.Text;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Notifications;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The e-mail expiry and low-stock alert. A tenant that has set recipients is asked whether
/// anything has crossed its threshold today, and if so the digest is mailed to each recipient.
///
/// Settings are per tenant. The digest is dated and stamped on the tenant, so the daily pass can
/// run as often as it likes without anyone receiving it twice.
/// </summary>
public sealed class ExpiryAlertService(
    IAppDbContext db,
    ICurrentContext ctx,
    IClock clock,
    StockQueries stock,
    PermissionService perms,
    IEmailTransportQueue mail,
    AuditLogService audit)
{
    /// <summary>The current settings. Columns on the current tenant.</summary>
    public async Task<ExpiryAlertRules> RulesAsync(CancellationToken ct = default)
    {
        // FirstAsync throws if no tenant matches the current context, so every caller depends on a
        // resolved tenant.
        Tenant t = await db.Tenants.AsNoTracking().FirstAsync(x => x.Id == ctx.TenantId, ct);
        return ExpiryAlertRules.From(t);
    }

    // ---- Reports --------------------------------------------------------------

    /// <summary>
    /// What is close to expiry, plus what is already past it and still on the shelf, optionally
    /// cut down to one shop.
    /// </summary>
    public async Task<ExpiryReport> ReportAsync(Guid? branchId, int? withinDays = null, CancellationToken ct = default)
    {
        ExpiryAlertRules rules = await RulesAsync(ct);
        // An explicit window overrides the saved one, but the critical cut-off still comes from
        // the saved rules.
        int days = withinDays ?? rules.Days;
        DateOnly today = clock.Today;

        // Rows without an expiry date are dropped below and never reach a band.
        IReadOnlyList<StockRow> rows = await stock.ExpiringAsync(branchId, days, ct);
        List<ExpiryItem> items = rows
            .Where(r => r.Expiry is not null)
            .Select(r =>
            {
                // Whole days from today to expiry, so a negative value means already expired. With
                // CriticalDays 7, d = -2 is Expired, d = 0 or 5 is Critical and d = 10 is Soon.
                // With CriticalDays 0, only today's expiries are Critical.
                int d = r.Expiry!.Value.DayNumber - today.DayNumber;
                return new ExpiryItem(
                    d < 0 ? ExpiryBand.Expired : d <= rules.CriticalDays ? ExpiryBand.Critical : ExpiryBand.Soon,
                    d,
                    r);
            })
            .OrderBy(i => i.DaysLeft)
            .ToList();

        IReadOnlyList<LowStockItem> low = rules.IncludeLowStock
            ? await LowStockAsync(branchId, ct)
            : [];

        return new ExpiryReport(today, rules, items, low);
    }

    /// <summary>Every tracked product at or below its own reorder level, summed across the chosen shops.</summary>
    public async Task<IReadOnlyList<LowStockItem>> LowStockAsync(Guid? branchId, CancellationToken ct = default)
    {
        // Only active, stock-tracked, non-style products with a positive reorder level can appear.
        // Products are loaded before balances so that ones with no balance rows still count, as
        // zero on hand.
        var products = await db.Products.AsNoTracking()
            .Where(p => p.IsActive && !p.IsStyle && p.TrackStock && p.ReorderLevel > 0)
            .Select(p => new { p.Id, p.Sku, p.Name, p.ReorderLevel })
            .ToListAsync(ct);

        IQueryable<StockBalance> balances = db.StockBalances.AsNoTracking().AsQueryable();
        // The branch filter runs in the query, and the per-product summing runs in memory after
        // loading.
        if (branchId is not null) balances = balances.Where(x => x.BranchId == branchId);
        var totals = (await balances.Select(x => new { x.ProductId, x.OnHand }).ToListAsync(ct))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.OnHand));

        // A product with no balance gets 0 from GetValueOrDefault, so it is listed whenever its
        // reorder level is positive. Sorting by shortfall puts the furthest below reorder level
        // first, with ties broken by name.
        return products
            .Select(p => new LowStockItem(p.Sku, p.Name, totals.GetValueOrDefault(p.Id), p.ReorderLevel))
            .Where(x => x.OnHand <= x.ReorderLevel)
            .OrderBy(x => x.OnHand - x.ReorderLevel)
            .ThenBy(x => x.Name)
            .ToList();
    }

    // ---- Settings -------------------------------------------------------------

    public async Task SaveRulesAsync(int days, int criticalDays, string? emails, bool includeLowStock,
        CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.StockManage, ct);

        // The critical window may be 0 but may never exceed the soon window, which keeps the bands
        // in ReportAsync ordered.
        if (days is < 1 or > 730)
            throw new AppException("'Expiring soon' window: 1 to 730 days.", 400);
        if (criticalDays < 0 || criticalDays > days)
            throw new AppException("'Act now' days must be between 0 and the 'expiring soon' window.", 400);

        var recipients = (emails ?? "").Split([',', ';', ' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The five-address limit is checked after duplicates are removed.
        if (recipients.Count > 5) throw new AppException("At most 5 e-mail addresses.", 400);
        foreach (string r in recipients)
        {
            if (!MailAddress.TryCreate(r, out var parsed) || parsed.Address != r)
                throw new AppException($"'{r}' is not a valid e-mail address.", 400);
        }

        // This read is tracked, unlike RulesAsync, so the assignments below are persisted by
        // SaveChangesAsync.
        Tenant t = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);
        t.ExpiryAlertDays = days;
        t.ExpiryCriticalDays = criticalDays;
        // An empty list is stored as null instead of an empty string.
        t.ExpiryAlertEmails = recipients.Count == 0 ? null : string.Join(", ", recipients);
        t.ExpiryAlertIncludeLowStock = includeLowStock;
        await db.SaveChangesAsync(ct);

        // The audit entry is written only after the settings are saved, so a rejected input leaves
        // no audit record.
        await audit.LogAsync("Expiry.Rules", "Tenant", t.Id,
            $"Expiring soon {days}d, act now {criticalDays}d, e-mail to {(recipients.Count == 0 ? "nobody" : string.Join(", ", recipients))}, low stock {(includeLowStock ? "included" : "left out")}.", ct);
    }

    // ---- Sending --------------------------------------------------------------

    /// <summary>The daily pass for one tenant. A no-op if nothing has been asked for, if they already have one today, or if there is nothing to say.</summary>
    public Task<DigestResult> SendDailyDigestAsync(CancellationToken ct = default) => SendAsync(force: false, ct);

    /// <summary>An unscheduled send, ignoring whether one already went out today.</summary>
    public async Task<DigestResult> SendNowAsync(CancellationToken ct = default)
    {
        // The permission check applies only to the manual send, not to the scheduled daily path.
        await perms.RequireAsync(Permission.StockManage, ct);
        return await SendAsync(force: true, ct);
    }

    private async Task<DigestResult> SendAsync(bool force, CancellationToken ct)
    {
        // Tracked, so the last-sent stamp set below is saved on this same entity.
        Tenant t = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);
        ExpiryAlertRules rules = ExpiryAlertRules.From(t);
        if (rules.Recipients.Count == 0) return new DigestResult(false, 0, "No e-mail address is set.");

        DateOnly today = clock.Today;
        // Force skips only this once-a-day check. A missing recipient list or an empty report
        // still stop the send.
        if (!force && t.ExpiryAlertLastSent == today) return new DigestResult(false, 0, "Already sent today.");

        // A null branch means every shop, and no window is passed, so the saved window applies.
        ExpiryReport report = await ReportAsync(null, ct: ct);
        if (report.Items.Count == 0 && report.LowStock.Count == 0)
            return new DigestResult(false, 0, "Nothing is expiring or low, so no e-mail was sent.");

        var (subject, html, text) = BuildEmail(t.Name, report);
        // The same mail, to each recipient on their own, so no recipient sees the rest of the list.
        foreach (string recipient in rules.Recipients)
            mail.Queue(recipient, null, subject, html, text, "expiry-digest", t.Id);

        // Stamped once after the loop, so a crash while queueing leaves the day unsent.
        t.ExpiryAlertLastSent = today;
        // The date is saved only after the empty-report check has passed, so a quiet day leaves
        // the stamp unchanged and a later pass that day can still send.
        await db.SaveChangesAsync(ct);
        // The count is the number of queued copies, one for each recipient.
        return new DigestResult(true, rules.Recipients.Count, $"Sent to {string.Join(", ", rules.Recipients)}.");
    }

    internal static (string Subject, string Html, string Text) BuildEmail(string shop, ExpiryReport r)
    {
        // The shop name goes into the subject without encoding because the subject is not HTML.
        string subject = $"{shop}: {r.Expired} expired, {r.Critical} expiring this week, {r.LowStock.Count} low on stock";

        var html = new StringBuilder();
        var text = new StringBuilder();

        // Appends a heading and table to the HTML and a matching block to the plain text. An empty
        // band adds nothing to either.
        void Section(string title, IEnumerable<ExpiryItem> items)
        {
            var list = items.ToList();
            if (list.Count == 0) return;
            html.Append($"<h3 style=\"margin:16px 0 4px;font-size:14px;\">{H(title)} ({list.Count})</h3>");
            html.Append("<table style=\"border-collapse:collapse;width:100%;font-size:13px;\">");
            text.AppendLine().AppendLine($"{title} ({list.Count})");
            // Each band lists at most 40 rows. With 55 items, 40 are shown plus a line saying
            // "...and 15 more".
            foreach (var i in list.Take(40))
            {
                // For example, -3 gives "3d ago", 0 gives "today" and 4 gives "in 4d".
                string when = i.DaysLeft < 0 ? $"{-i.DaysLeft}d ago" : i.DaysLeft == 0 ? "today" : $"in {i.DaysLeft}d";
                // Names and batch numbers are HTML-encoded here but not in the text part. The
                // 0.### format drops trailing zeros, so 2.500 is shown as 2.5.
                html.Append($"<tr><td style=\"padding:2px 6px 2px 0;\">{H(i.Row.Name)}{(i.Row.BatchNo is null ? "" : " &middot; batch " + H(i.Row.BatchNo))}</td>" +
                            $"<td style=\"text-align:right;white-space:nowrap;\">{i.Row.OnHand:0.###} &middot; {i.Row.Expiry:yyyy-MM-dd} ({when})</td></tr>");
                text.AppendLine($"  {i.Row.Name}{(i.Row.BatchNo is null ? "" : " / batch " + i.Row.BatchNo)}: {i.Row.OnHand:0.###} expires {i.Row.Expiry:yyyy-MM-dd} ({when})");
            }
            if (list.Count > 40)
            {
                html.Append($"<tr><td colspan=\"2\" style=\"color:#6b7280;\">...and {list.Count - 40} more in the app</td></tr>");
                text.AppendLine($"  ...and {list.Count - 40} more in the app");
            }
            html.Append("</table>");
        }

        // Sections follow band order, and the items within each band keep ReportAsync's days-left
        // order.
        Section("Already expired - still on hand", r.Items.Where(i => i.Band == ExpiryBand.Expired));
        Section($"Expiring within {r.Rules.CriticalDays} days", r.Items.Where(i => i.Band == ExpiryBand.Critical));
        Section($"Expiring within {r.Rules.Days} days", r.Items.Where(i => i.Band == ExpiryBand.Soon));

        if (r.LowStock.Count > 0)
        {
            html.Append($"<h3 style=\"margin:16px 0 4px;font-size:14px;\">At or below reorder level ({r.LowStock.Count})</h3>");
            html.Append("<table style=\"border-collapse:collapse;width:100%;font-size:13px;\">");
            text.AppendLine().AppendLine($"At or below reorder level ({r.LowStock.Count})");
            // The low-stock table also stops at 40 rows, in LowStockAsync's order.
            foreach (var l in r.LowStock.Take(40))
            {
                html.Append($"<tr><td style=\"padding:2px 6px 2px 0;\">{H(l.Name)}</td><td style=\"text-align:right;\">{l.OnHand:0.###} / {l.ReorderLevel:0.###}</td></tr>");
                text.AppendLine($"  {l.Name}: {l.OnHand:0.###} on hand, reorder at {l.ReorderLevel:0.###}");
            }
            html.Append("</table>");
        }

        // The totals are formatted with the N2 pattern under the current culture.
        html.Append($"<p style=\"color:#6b7280;margin-top:16px;\">Cost value of stock at risk: {r.ValueAtRisk:N2} (expired: {r.ExpiredValue:N2}).</p>");
        return EmailTemplates.TenantNotice(subject, html.ToString(), text.ToString());
    }

    /// <summary>
    /// Encodes characters that are special in HTML, so a product name containing "&amp;" or "&lt;"
    /// cannot break the markup.
    /// </summary>
    internal static string H(string s) => WebUtility.HtmlEncode(s);
}
