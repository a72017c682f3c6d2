/*
 * Describes one automatic discount: where and for whom it applies, the local time window, dates
 * and weekdays it is live, the quantity and bill thresholds it needs, how much it takes off a
 * line, and how it combines with other rules. DiscountEngine reads these fields to filter, order
 * and match rules.
 */
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// A scheduled discount: percentage off or a fixed amount off per unit. Scope says what it
/// attaches to, the optional filters say when it is live.
/// </summary>
public class DiscountRule : SyncEntity
{
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The engine ignores a rule unless both IsActive and AutoApply are true and Value is above
    /// zero.
    /// </summary>
    public bool AutoApply { get; set; } = true;

    /// <summary>
    /// Category scope matches a line whose category or subcategory equals CategoryId, Product scope
    /// matches ProductId, and any other scope matches every line.
    /// </summary>
    public DiscountScope Scope { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? ProductId { get; set; }
    /// <summary>null = every branch of the business.</summary>
    public Guid? BranchId { get; set; }
    /// <summary>null = any customer including walk-ins.</summary>
    public CustomerKind? CustomerKind { get; set; }
    /// <summary>Needs a named customer on the sale.</summary>
    public bool RequiresCustomer { get; set; }

    // time window in the branch's local clock, empty = always
    public int? FromMinute { get; set; }
    /// <summary>
    /// Minutes after local midnight. A missing From means 0 and a missing To means 1440, and a From
    /// later than To wraps past midnight.
    /// </summary>
    public int? ToMinute { get; set; }
    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
    public DayMask Days { get; set; } = DayMask.All;

    // thresholds
    public decimal MinQty { get; set; }
    /// <summary>Bill gross before discounts must reach this (e.g. $50 happy hour).</summary>
    public decimal MinBillAmount { get; set; }

    /// <summary>
    /// A Percent value above 100 counts as 100 of the line gross, while any other kind multiplies
    /// Value by the line quantity.
    /// </summary>
    public DiscountKind Kind { get; set; }
    /// <summary>Percent amount, or fixed amount per unit.</summary>
    public decimal Value { get; set; }
    /// <summary>Upper limit of this rule's discount on one line, 0 = no limit.</summary>
    public decimal MaxDiscountPerLine { get; set; }

    /// <summary>A non-stackable rule is skipped once another non-stackable rule has applied to the line.</summary>
    public bool Stackable { get; set; }
    /// <summary>An exclusive rule stops further rules on the lines it applies to.</summary>
    public bool Exclusive { get; set; }
    /// <summary>Lower runs first. Ties order by value, then by name, so both terminals agree.</summary>
    public int Priority { get; set; } = 100;
    /// <summary>A rule may discount a sale below cost.</summary>
    public bool AllowBelowCost { get; set; }
}
