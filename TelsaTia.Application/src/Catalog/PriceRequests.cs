/*
 * Carries the whole form of one bulk price run and converts an entered price to the shop's tax
 * basis. PriceRunRequest bundles scope, target, mode, value, rounding, branch targets and product
 * or row restrictions. Its EffectiveBranches builds a fresh list on each read: a non-empty
 * BranchIds, deduplicated, wins over the single BranchId, and the list is empty when neither is
 * set. TaxBasis.ToShopBasis is a stateless helper that converts only when the two bases differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelsaTia.Domain.Catalog;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// One bulk price operation — the dialog's whole form.
/// </summary>
/// <param name="Value">
/// What the value means depends on <paramref name="Mode"/>.
/// </param>
/// <param name="Rounding">
/// How resulting prices are rounded. None leaves the math result as-is.
/// </param>
/// <param name="BranchId">
/// Single-branch shortcut. When <paramref name="BranchIds"/> is set it
/// wins; the effective list is <see cref="EffectiveBranches"/>.
/// </param>
/// <param name="OnlyProductIds">
/// Optional restriction to these product ids; null means no restriction.
/// </param>
/// <param name="SkipUnchanged">
/// Leave rows alone whose price would not change. True by default.
/// </param>
/// <param name="BranchIds">
/// Explicit multi-branch batch. Non-empty wins over
/// <paramref name="BranchId"/>; null/empty falls back to it.
/// </param>
/// <param name="OnlyRowKeys">
/// Optional row-level restriction by row key. Null = no per-row
/// restriction.
/// </param>
public sealed record PriceRunRequest(
    PriceScope Scope,
    PriceTarget Target,
    PriceChangeMode Mode,
    decimal Value,
    PriceRounding Rounding = PriceRounding.None,
    Guid? BranchId = null,
    string? Label = null,
    IReadOnlyList<Guid>? OnlyProductIds = null,
    bool SkipUnchanged = true,
    IReadOnlyList<Guid>? BranchIds = null,
    IReadOnlyList<string>? OnlyRowKeys = null)
{
    /// <summary>
    /// The branches this run writes to, deduped. <c>BranchIds</c> wins
    /// when non-empty; otherwise the single <c>BranchId</c> shortcut
    /// (empty when neither is set).
    /// </summary>
    public IReadOnlyList<Guid> EffectiveBranches =>
        BranchIds is { Count: > 0 }
            ? BranchIds.Distinct().ToList()
            : BranchId is { } b ? new List<Guid> { b } : new List<Guid>();
}

/// <summary>
/// Pure price math converting between tax-inclusive and tax-exclusive
/// bases.
/// </summary>
public static class TaxBasis
{
    /// <summary>
    /// Entered-on-screen basis → shop's stored basis. When they already
    /// match, the price is returned unchanged. Rate 0 / None is a no-op.
    /// </summary>
    public static decimal ToShopBasis(
        decimal price, decimal taxRatePercent, PriceBasis entered, bool shopIncludesTax)
    {
        // A ShopDefault basis, a zero rate or a negative rate returns the input untouched, so the
        // formulas below only ever see a positive rate.
        if (entered == PriceBasis.ShopDefault || taxRatePercent <= 0) return price;
        var enteredIncludes = entered == PriceBasis.IncludingTax;
        // Matching bases need no conversion; only a gross entry into a net shop, or a net entry
        // into a gross shop, reaches the formulas.
        if (enteredIncludes == shopIncludesTax) return price;

        // With a 20% rate, a gross 120 becomes 120 × 100 / 120 = 100 net, and a net 100 becomes
        // 100 × 120 / 100 = 120 gross; either result passes through Money.Round before returning.
        return enteredIncludes
            // gross → net: strip the tax back off
            ? Domain.Common.Money.Round(price * 100m / (100m + taxRatePercent))
            // net → gross: add the tax
            : Domain.Common.Money.Round(price * (100m + taxRatePercent) / 100m);
    }
}
