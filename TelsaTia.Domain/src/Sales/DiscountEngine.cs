/*
 * Computes automatic discounts for sale lines. Apply filters and sorts the rules once, then passes
 * that same list to ForLine for each line, so outcomes come back in line order. ForLine walks the
 * rules, asks Matches whether each applies, adds amounts up to the line gross, then caps the total
 * at gross minus taxed cost. A line that gets nothing still yields an outcome, with zero amount
 * and no rule.
 */
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>The per-line facts a rule is matched against.</summary>
/// <param name="Quantity">This line's quantity.</param>
/// <param name="ProductQuantity">The product's total quantity on the sale (MinQty).</param>
/// <param name="UnitPrice">Price after manual discounts, before any rule.</param>
public sealed record DiscountLine(
    int Index, Guid ProductId, Guid? CategoryId, Guid? SubCategoryId,
    decimal Quantity, decimal ProductQuantity, decimal UnitPrice,
    decimal UnitCost, decimal TaxRate, bool Eligible);

/// <summary>What the sale is about, for scheduling and bill-level thresholds.</summary>
public sealed record DiscountContext(
    Guid BranchId, bool HasCustomer, TelsaTia.Domain.Catalog.CustomerKind? CustomerKind,
    DateTime LocalNow, bool PricesIncludeTax, decimal BillGross);

/// <summary>
/// Amount is the line's total rule discount, RuleId is the first applied rule, and RuleName joins
/// all applied names with " + ".
/// </summary>
public sealed record DiscountOutcome(int Index, decimal Amount, Guid? RuleId, string? RuleName);

/// <summary>
/// The deterministic auto-discount calculator. Terminal and server both run this same
/// code so the numbers cannot drift. Rules order by (Priority, value desc, name) — the
/// tie-break is as much a part of the contract as the priority.
/// </summary>
public static class DiscountEngine
{
    public static IReadOnlyList<DiscountOutcome> Apply(
        IEnumerable<DiscountRule> rules, DiscountContext ctx, IReadOnlyList<DiscountLine> lines)
    {
        // Ordinal comparison keeps the name tie-break independent of the machine's culture.
        var ordered = rules
            .Where(r => r.IsActive && r.AutoApply && !r.IsDeleted && r.Value > 0)
            .OrderBy(r => r.Priority).ThenByDescending(r => r.Value)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .ToList();

        var outcomes = new List<DiscountOutcome>(lines.Count);
        foreach (var line in lines) outcomes.Add(ForLine(ordered, ctx, line));
        return outcomes;
    }

    private static DiscountOutcome ForLine(List<DiscountRule> rules, DiscountContext ctx, DiscountLine line)
    {
        var none = new DiscountOutcome(line.Index, 0, null, null);
        // Ineligible lines, and lines without a positive quantity and price, get zero.
        if (!line.Eligible || line.Quantity <= 0 || line.UnitPrice <= 0) return none;

        var lineGross = Money.Round(line.Quantity * line.UnitPrice);
        var total = 0m;
        var taken = false;
        var applied = new List<DiscountRule>();

        foreach (var r in rules)
        {
            if (!Matches(r, ctx, line)) continue;
            // After a non-stackable rule applies, later non-stackable rules are skipped, but
            // stackable ones still add.
            if (!r.Stackable && taken) continue;

            var amt = r.Kind switch
            {
                DiscountKind.Percent => Money.Round(lineGross * Math.Min(r.Value, 100m) / 100m),
                _ => Money.Round(r.Value * line.Quantity),
            };
            if (r.MaxDiscountPerLine > 0) amt = Math.Min(amt, r.MaxDiscountPerLine);
            // Keeps the running total within the gross: with gross 10.00 and 8.00 already taken, a
            // 5.00 rule adds only 2.00, and any later rule gets 0 and is skipped.
            amt = Math.Min(amt, lineGross - total);
            if (amt <= 0) continue;

            total += amt;
            applied.Add(r);
            if (!r.Stackable) taken = true;
            // Only a rule that actually added something can end the loop, since a zero amount
            // continues before this point.
            if (r.Exclusive) break;
        }

        if (applied.Count == 0) return none;

        // below-cost guard: unless every applied rule opted in, cap at gross minus cost
        if (line.UnitCost > 0 && applied.Any(r => !r.AllowBelowCost))
        {
            // Example, prices including 15% tax: quantity 2 at cost 4.00 gives 2 × 4 × 1.15 = 9.20
            // taxed cost, rounded up to the cent. A gross of 12.00 leaves a floor of 2.80, so a
            // 5.00 discount drops to 2.80.
            var tax = ctx.PricesIncludeTax ? (100m + line.TaxRate) / 100m : 1m;
            var taxedCost = Math.Ceiling(line.Quantity * line.UnitCost * tax * 100m) / 100m;
            var floor = Math.Max(0m, lineGross - taxedCost);
            total = Math.Min(total, floor);
        }
        // When cost reaches or passes the gross, the floor is zero and the line gets no discount
        // at all.
        if (total <= 0) return none;

        return new DiscountOutcome(line.Index, total, applied[0].Id,
            string.Join(" + ", applied.Select(r => r.Name)));
    }

    /// <summary>Does this rule apply to this line right now.</summary>
    public static bool Matches(DiscountRule r, DiscountContext ctx, DiscountLine line)
    {
        if (r.BranchId is { } b && b != ctx.BranchId) return false;
        if (r.RequiresCustomer && !ctx.HasCustomer) return false;
        // A rule with a CustomerKind needs a customer on the sale of exactly that kind, so
        // walk-ins never match it.
        if (r.CustomerKind is { } k && !(ctx.HasCustomer && ctx.CustomerKind == k)) return false;

        var today = DateOnly.FromDateTime(ctx.LocalNow);
        if (r.ValidFrom is { } f && today < f) return false;
        if (r.ValidTo is { } t && today > t) return false;

        // day-of-week in the branch's local clock (Mon=0 .. Sun=6)
        var dayIndex = ((int)ctx.LocalNow.DayOfWeek + 6) % 7;
        // DayOfWeek counts Sunday as 0. Adding 6 mod 7 makes Monday 0 and Sunday (0+6)%7 = 6, and
        // that number picks the mask bit.
        if ((r.Days & (DayMask)(1 << dayIndex)) == 0) return false;

        // Minutes since local midnight, e.g. 14:30 gives 870.
        var minute = ctx.LocalNow.Hour * 60 + ctx.LocalNow.Minute;
        if (!InWindow(r.FromMinute, r.ToMinute, minute)) return false;

        // Compares the product's total quantity across the sale, so two lines of 2 meet a MinQty
        // of 3.
        if (r.MinQty > 0 && line.ProductQuantity < r.MinQty) return false;
        if (r.MinBillAmount > 0 && ctx.BillGross < r.MinBillAmount) return false;

        return r.Scope switch
        {
            DiscountScope.Category => r.CategoryId is { } c
                && (c == line.CategoryId || c == line.SubCategoryId),
            DiscountScope.Product => r.ProductId == line.ProductId,
            _ => true,
        };
    }

    // "10:00-15:00" happy hour, or overnight "22:00-02:00" when from is after to.
    private static bool InWindow(int? from, int? to, int minute)
    {
        if (from is null && to is null) return true;
        var f = from ?? 0;
        var t = to ?? 24 * 60;
        // Example 22:00-02:00 is 1320 to 120: minutes 1380 and 60 match, 720 does not. The end
        // minute is excluded in both forms.
        if (f > t) return minute >= f || minute < t;
        return minute >= f && minute < t;
    }
}
