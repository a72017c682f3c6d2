/*
 * Caches one branch's figures for one business day. These cover bill and return counts, pre-tax
 * values, both discount kinds, tax, cost and profit, tender split by method, cash movements and
 * units sold. Every column is a stored number with no logic attached, so its meaning is set
 * entirely by whatever fills the row.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Reporting;

/// <summary>
/// One row per branch and business day, pre-aggregated for the reports the user opens most often
/// ("how did the shop do today", a month-to-date figure, an aged debtor list). Rebuilt from the raw
/// transactions — it is a cache, never a source of truth, and the report still falls back to reading
/// the transactions directly for any day this hasn't covered, so a missed rebuild can never hide a sale.
/// </summary>
/// <remarks>
/// Refund columns are stored unsigned and the return rows record how much of that value came back as
/// goods rather than money (<see cref="ReturnValue"/>), which is the distinction the live report makes
/// and a single signed column would have hidden.
/// </remarks>
public class SalesDailySummary : TenantEntity
{
    public Guid BranchId { get; set; }
    public DateOnly Day { get; set; }

    /// <summary>Completed, non-void invoices dated this day.</summary>
    public int Bills { get; set; }
    /// <summary>
    /// Returns for the day, counted separately from Bills.
    /// </summary>
    public int ReturnCount { get; set; }

    /// <summary>Sales before any discount, and refunds, both taken at pre-tax value.</summary>
    public decimal Gross { get; set; }
    /// <summary>
    /// LineDiscount holds line specials and BillDiscount the bill-wide shares, kept apart the way
    /// SaleLine keeps them.
    /// </summary>
    public decimal LineDiscount { get; set; }
    public decimal BillDiscount { get; set; }
    public decimal Tax { get; set; }
    public decimal Net { get; set; }

    /// <summary>How much of the refunded value was returned as goods. Gross less this is cash out.</summary>
    public decimal ReturnValue { get; set; }

    public decimal Cost { get; set; }
    public decimal Profit { get; set; }

    /// <summary>Tender taken, per method — the shift reconciliation's cash position.</summary>
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    /// <summary>
    /// Credit is its own tender column beside Cash, Card and Other.
    /// </summary>
    public decimal Credit { get; set; }
    public decimal Other { get; set; }

    /// <summary>
    /// Paid-in and paid-out drawer cash for the day, kept apart from the tender columns.
    /// </summary>
    public decimal CashMovements { get; set; }

    /// <summary>Unit count sold (sale quantity less return quantity), for items-per-day reporting.</summary>
    public int Items { get; set; }

    /// <summary>
    /// The UTC time of the rebuild that produced this row.
    /// </summary>
    public DateTime BuiltAtUtc { get; set; }
}
