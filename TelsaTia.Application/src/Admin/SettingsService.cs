/*
 * Lets the current tenant read its own Tenant row and change groups of its settings, one method
 * per group. Each save method loads that row by the context's tenant id with tracking, checks its
 * input, sets fields and calls SaveChangesAsync once. Any AppException is thrown before that save,
 * so the row is left untouched. Only the liquor and time-zone saves write an audit entry, and they
 * do so after the save succeeds. The time-zone save also calls TenantClock.Forget for the tenant.
 */
using System.Text.RegularExpressions;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>
/// The business profile and industry-pack switches (owner/manager): company name, the pack
/// (moves terminology + UI), the per-feature toggles, tax handling, currency sign, and the
/// receipt footer.
/// </summary>
public sealed class SettingsService(IAppDbContext db, ICurrentContext ctx, AuditLogService audit)
{
    /// <summary>
    /// Read without tracking, so changing the returned Tenant and later calling SaveChangesAsync
    /// writes nothing; FirstAsync throws if no row matches the tenant id.
    /// </summary>
    public async Task<Tenant> GetAsync(CancellationToken ct = default) =>
        await db.Tenants.AsNoTracking().FirstAsync(t => t.Id == ctx.TenantId, ct);

    public async Task SaveAsync(
        string name, IndustryPack pack, FeatureFlags features, bool pricesIncludeTax, string currency, string footer,
        CancellationToken ct = default)
    {
        // Loaded with tracking so that the assignments below are written by the SaveChangesAsync
        // call at the end.
        var t = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);
        t.Name = Guard.Required(name, "Company name");
        t.Pack = pack;
        // A coming-soon switch can't be on: this build only carries code for the switches that work.
        t.Features = IndustryPresets.OnlyBuilt(features);
        t.PricesIncludeTax = pricesIncludeTax;
        // A blank currency falls back to "LKR"; otherwise " usd " is stored as "USD".
        t.CurrencyCode = string.IsNullOrWhiteSpace(currency) ? "LKR" : currency.Trim().ToUpperInvariant();
        // A null footer is stored as an empty string, whereas a blank tax number is stored as
        // null.
        t.ReceiptFooter = footer ?? "";
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The VAT registration number printed under the header on every receipt. Letters, digits,
    /// spaces and - / . are all that appear on real Sri Lankan registration numbers; a blank
    /// clears it (sale keeps working, the line just disappears).
    /// </summary>
    public static string? CleanTaxNo(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var t = v.Trim();
        // The length limit applies after trimming, and IsLetterOrDigit accepts any Unicode letter
        // or digit, not only ASCII ones.
        if (t.Length > 30 || !t.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '/'))
            throw new AppException("Tax number: up to 30 letters, digits, spaces, - / or .");
        return t;
    }

    public async Task SaveTaxNoAsync(string? taxNo, CancellationToken ct = default)
    {
        var t = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);
        // If CleanTaxNo throws, the tracked tenant is not changed and no save happens.
        t.TaxNo = CleanTaxNo(taxNo);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The licence number and dry days printed on alcohol receipts. Owner/manager only, because
    /// the number is filed with the Excise Department. The days are the ones
    /// <see cref="LiquorService.AssertLegalSaleTime"/> checks, sent as comma-separated yyyy-MM-dd;
    /// junk is rejected, duplicates collapse, and the list is sorted and joined the same way
    /// whatever order it came in.
    /// </summary>
    public async Task SaveLiquorAsync(string? licenceNo, string? dryDays, CancellationToken ct = default)
    {
        var t = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);

        // Whitespace-only clears the licence; the 60-character limit is checked on the trimmed
        // text.
        var licence = string.IsNullOrWhiteSpace(licenceNo) ? null : licenceNo.Trim();
        if (licence is { Length: > 60 }) throw new AppException("Licence number: 60 characters at most.");

        // SortedSet drops repeated days and keeps the rest in date order, so the joined string
        // does not depend on the order or spacing of the input.
        var days = new SortedSet<DateOnly>();
        // Commas, semicolons, spaces and line breaks all separate entries, and empty pieces are
        // skipped.
        foreach (var raw in (dryDays ?? "").Split(new[] { ',', ';', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // One bad entry rejects the whole list before any field is set.
            if (!DateOnly.TryParseExact(raw, "yyyy-MM-dd", out var d))
                throw new AppException($"'{raw}' is not a date. Write each dry day as yyyy-MM-dd, for example 2026-12-25.");
            days.Add(d);
        }
        var joined = days.Count == 0 ? null : string.Join(",", days.Select(d => d.ToString("yyyy-MM-dd")));
        // Each day takes 10 characters plus a comma, so n days need 11n − 1 characters, and the
        // 2000 limit allows at most 181 days.
        if (joined is { Length: > 2000 }) throw new AppException("Too many dry days: keep the list to a year or two.");

        t.ExciseLicenceNo = licence;
        t.DryDays = joined;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Settings.Liquor", "Tenant", t.Id, $"Excise licence {licence ?? "(none)"}; {days.Count} dry day(s).", ct);
    }

    /// <summary>
    /// The shop's business clock as a ±HH:mm offset, or blank for the server default.
    /// Every "today", every hour on a sales graph, and every end-of-day report is read off this;
    /// a bad string is rejected rather than silently falling back, so the owner finds out now and
    /// not when the evening report lands.
    /// </summary>
    public async Task SaveTimeZoneAsync(string? offsetText, CancellationToken ct = default)
    {
        int? minutes = null;
        if (!string.IsNullOrWhiteSpace(offsetText))
        {
            // A null result from the parser is turned into this error instead of being stored as
            // the server default.
            minutes = ReportService.ParseOffsetMinutes(offsetText)
                      ?? throw new AppException("Time zone must look like +05:30 or -05:00 (between -14:00 and +14:00).");
        }

        var t = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);
        // An unchanged offset skips the save, the TenantClock call and the audit entry.
        if (t.UtcOffsetMinutes != minutes)
        {
            t.UtcOffsetMinutes = minutes;
            await db.SaveChangesAsync(ct);
            TenantClock.Forget(t.Id);
            await audit.LogAsync("Settings.TimeZone", "Tenant", t.Id,
                $"Business clock set to {(minutes is null ? "server default" : offsetText!.Trim())}.", ct);
        }
    }

    /// <summary>
    /// How printed reports look. Owner/manager only, for the same reason as the licence: it is the
    /// shop's record. The logo arrives as a data URL from the browser (a blank keeps the current
    /// one); it is checked and sized here as well as in the browser so a hand-crafted request still
    /// cannot bloat the database.
    /// </summary>
    public async Task SaveReportLayoutAsync(ReportLayoutEdit m, CancellationToken ct = default)
    {
        var t = await db.Tenants.FirstAsync(x => x.Id == ctx.TenantId, ct);

        // The check is on the data URL's length in characters; base64 grows data by 4/3, so a 200
        // KB image (204,800 bytes) becomes about 273,000 characters.
        if (m.Logo is { Length: > 300_000 }) throw new AppException("Logo is too large: use an image under 200 KB.");
        // Only the prefix is checked; the rest of the data URL is not parsed.
        if (!string.IsNullOrEmpty(m.Logo) && !m.Logo!.StartsWith("data:image/", StringComparison.Ordinal))
            throw new AppException("Logo must be an image.");
        // The accent is required: null or blank becomes "", which fails the pattern.
        if (!Regex.IsMatch(m.Accent ?? "", @"^#[0-9a-fA-F]{6}$"))
            throw new AppException("Accent colour must look like #0f766e.");

        t.ReportTitle = Trim(m.Title, 120);
        t.ReportHeaderLines = Trim(m.HeaderLines, 600);
        t.ReportFooter = Trim(m.Footer, 600);
        // RemoveLogo wins even if a new logo was sent as well.
        if (m.RemoveLogo) t.ReportLogo = null;
        else if (!string.IsNullOrEmpty(m.Logo)) t.ReportLogo = m.Logo;
        t.ReportAccent = m.Accent;
        t.ReportShowPrintedBy = m.ShowPrintedBy;
        t.ReportShowFilters = m.ShowFilters;
        // Out-of-range sizes are clamped: 20 becomes 16 and 0 becomes 8.
        t.ReportFontSize = Math.Clamp(m.FontSize, 8, 16);

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Blank text becomes null; longer text is trimmed, then cut to its first max characters, so a
    /// 130-character title keeps 120.
    /// </summary>
    private static string? Trim(string? v, int max) =>
        string.IsNullOrWhiteSpace(v) ? null : (v.Trim().Length <= max ? v.Trim() : v.Trim()[..max]);
}
