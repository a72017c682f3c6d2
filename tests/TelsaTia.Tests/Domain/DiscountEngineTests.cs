/*
 * Checks the pure DiscountEngine.Apply against a fixed context and a single test line: the best
 * non-stackable rule wins while stackable ones add, and a discount is capped and kept to its
 * allowed days. The context's date, a Monday, decides which day masks match.
 */
using TelsaTia.Domain.Sales;

namespace TelsaTia.Tests.Domain;

public class DiscountEngineTests
{
    static readonly Guid Cat = Guid.NewGuid();
    static readonly DiscountContext Ctx = new(Guid.NewGuid(), false, null, new DateTime(2026, 12, 21, 14, 30, 0), true, 100m);

    /// <summary>
    /// The line comes to a gross of 12.00 (two units at 6.00) with 15% tax on cost, and only its
    /// cost can be changed.
    /// </summary>
    static DiscountLine Line(decimal cost = 0) => new(0, Guid.NewGuid(), Cat, null, 2, 2, 6m, cost, 15m, true);

    [Fact]
    public void Best_non_stackable_rule_wins_and_stackable_adds()
    {
        var rules = new[]
        {
            new DiscountRule { Name = "Ten", Scope = DiscountScope.Category, CategoryId = Cat, Kind = DiscountKind.Percent, Value = 10 },
            new DiscountRule { Name = "Five", Scope = DiscountScope.Category, CategoryId = Cat, Kind = DiscountKind.Percent, Value = 5 },
            new DiscountRule { Name = "Coin", Kind = DiscountKind.Amount, Value = 0.5m, Stackable = true },
        };
        var o = DiscountEngine.Apply(rules, Ctx, [Line()]).Single();
        // "Ten" gives 10% of 12.00, which is 1.20, and beats "Five". The stackable "Coin" adds
        // 1.00 on top.
        Assert.Equal(1.20m + 1.00m, o.Amount);
        Assert.Equal("Ten + Coin", o.RuleName);
    }

    [Fact]
    public void Discount_is_capped_at_gross_minus_taxed_cost_and_skips_other_days()
    {
        var big = new DiscountRule { Name = "Half", Kind = DiscountKind.Percent, Value = 50 };
        // gross 12.00, taxed cost 2 x 4.00 x 1.15 = 9.20, so only 2.80 may be given
        Assert.Equal(2.80m, DiscountEngine.Apply([big], Ctx, [Line(4m)]).Single().Amount);
        big.Days = DayMask.Weekend; // 21 Dec 2026 is a Monday
        // With no rule matching that day, the line gets an offer with no rule id.
        Assert.Null(DiscountEngine.Apply([big], Ctx, [Line()]).Single().RuleId);
    }
}
