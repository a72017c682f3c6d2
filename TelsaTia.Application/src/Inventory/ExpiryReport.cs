/*
 * Turns a tenant's optional expiry settings into alert rules and holds the resulting report. The
 * report's counts and cost totals are computed from its item list each time they are read.
 */
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Inventory;

/// <summary>
/// The owner's alert rules. Built per tenant because each store may want a different lead time — a café
/// with short-shelf-life stock wants far longer warnings than a hardware store.
/// </summary>
public sealed record ExpiryAlertRules(int Days, int CriticalDays, string Emails, bool IncludeLowStock)
{
    /// <summary>
    /// From uses these only when the tenant has left the matching setting null.
    /// </summary>
    public const int DefaultDays = 30;
    public const int DefaultCritical = 7;

    /// <summary>Reads the tenant's settings, falling back to the defaults where none are set.</summary>
    public static ExpiryAlertRules From(Tenant t) => new(
        t.ExpiryAlertDays ?? DefaultDays,
        t.ExpiryCriticalDays ?? DefaultCritical,
        t.ExpiryAlertEmails ?? "",
        t.ExpiryAlertIncludeLowStock ?? true);

    /// <summary>The configured recipients, split on commas, semicolons, spaces and new lines.</summary>
    public IReadOnlyList<string> Recipients =>
        Emails.Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/// <summary>One stock row flagged for expiry, with how close it is.</summary>
public sealed record ExpiryItem(ExpiryBand Band, int DaysLeft, StockRow Row);

/// <summary>A product at or below its reorder level, for the same report.</summary>
public sealed record LowStockItem(string Sku, string Name, decimal OnHand, decimal ReorderLevel);

/// <summary>
/// The flagged stock and low-stock items for one day, with their counts and value at cost.
/// </summary>
public sealed record ExpiryReport(DateOnly Today, ExpiryAlertRules Rules, IReadOnlyList<ExpiryItem> Items, IReadOnlyList<LowStockItem> LowStock)
{
    /// <summary>Items already past their date.</summary>
    public int Expired => Items.Count(i => i.Band == ExpiryBand.Expired);
    /// <summary>
    /// Critical and Soon count items by band, the same way Expired does. Bands come in with each
    /// ExpiryItem and are not assigned here.
    /// </summary>
    public int Critical => Items.Count(i => i.Band == ExpiryBand.Critical);
    public int Soon => Items.Count(i => i.Band == ExpiryBand.Soon);

    /// <summary>What it is worth to throw away, at what it cost.</summary>
    public decimal ValueAtRisk => Items.Sum(i => i.Row.CostValue);
    /// <summary>
    /// ValueAtRisk above sums every band, so it already includes this figure. For example, expired
    /// rows costing 40 plus soon rows costing 60 give a ValueAtRisk of 100 and an ExpiredValue of
    /// 40.
    /// </summary>
    public decimal ExpiredValue => Items.Where(i => i.Band == ExpiryBand.Expired).Sum(i => i.Row.CostValue);
}
