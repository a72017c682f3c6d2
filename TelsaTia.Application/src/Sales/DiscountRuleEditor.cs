/*
 * Holds a checkout discount rule as plain settable fields for editing, with no logic of its own,
 * next to a list row record that pairs a stored DiscountRule with three summary strings.
 */
namespace TelsaTia.Application.Sales;

using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;

/// <summary>
/// A new instance starts active, auto-applied, at priority 100 and valid on all days in Days; every
/// other field keeps its type default, so the thresholds and per-line cap start at zero and the
/// optional ids at null.
/// </summary>
public sealed class DiscountRuleEdit
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public bool AutoApply { get; set; } = true;
    public int Priority { get; set; } = 100;

    public DiscountScope Scope { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? ProductId { get; set; }
    public string? ProductSku { get; set; }

    public Guid? BranchId { get; set; }
    public CustomerKind? CustomerKind { get; set; }
    public bool RequiresCustomer { get; set; }
    public string? FromTime { get; set; }
    public string? ToTime { get; set; }
    public DayMask Days { get; set; } = DayMask.All;
    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
    public decimal MinQty { get; set; }
    public decimal MinBillAmount { get; set; }

    public DiscountKind Kind { get; set; }
    public decimal Value { get; set; }
    public decimal MaxDiscountPerLine { get; set; }

    public bool Stackable { get; set; }
    public bool Exclusive { get; set; }
    public bool AllowBelowCost { get; set; }
}

// Rule plus very short summary texts.
// AppliesTo says what the discount is on, Who says to whom, When says when.
public sealed record DiscountRuleRow(DiscountRule Rule, string AppliesTo, string Who, string When);
