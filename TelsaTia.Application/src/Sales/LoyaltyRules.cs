/*
 * Carries the kitchen display's request and response shapes and the loyalty rules. Fire requests
 * go into KitchenService, and ticket DTOs come back to the display. LoyaltyRules is built from a
 * tenant's settings with fallbacks. TierFor ranks a member by net lifetime points, checking Gold
 * before Silver, and MultiplierFor turns a tier into an earn multiplier.
 */
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Sales;

// --- restaurant ---
// KitchenFireLine, KitchenFireRequest, KitchenLineDto and KitchenTicketDto are declared once, in
// KitchenTickets.cs (Station and OrderLabel nullable on the request, as KitchenService expects).

// --- loyalty ---

/// <summary>
/// Points and tiers — a small, plain programme that rewards returning
/// customers without paperwork: how fast points are earned, how much a
/// point is worth, and when a member reaches the next tier. Pure, so it
/// can be checked on its own.
/// </summary>
public sealed record LoyaltyRules(
    decimal EarnEvery, decimal PointValue, int MinRedeem,
    int MaxRedeemPercent, int SilverAt, int GoldAt)
{
    /// <summary>
    /// These scale the base earn: Silver earns 1.25 times, Gold 1.5 times, and any other tier 1
    /// times.
    /// </summary>
    public const decimal SilverMultiplier = 1.25m;
    public const decimal GoldMultiplier = 1.5m;

    /// <summary>
    /// Settings that are unset or out of range fall back: earn every 100, point value 1, minimum
    /// redeem 100 (zero is kept), and max redeem 50% unless the value is 1–100. Thresholds below
    /// zero become 0, which turns that tier off; with SilverAt 500 and GoldAt 2000, 800 points
    /// gives Silver.
    /// </summary>
    public static LoyaltyRules From(Tenant t) => new(
        t.LoyaltyEarnEvery is > 0 ? t.LoyaltyEarnEvery.Value : 100m,
        t.LoyaltyPointValue is > 0 ? t.LoyaltyPointValue.Value : 1m,
        t.LoyaltyMinRedeem is >= 0 ? t.LoyaltyMinRedeem.Value : 100,
        t.LoyaltyMaxRedeemPercent is > 0 and <= 100 ? t.LoyaltyMaxRedeemPercent.Value : 50,
        Math.Max(0, t.LoyaltySilverAt ?? 0),
        Math.Max(0, t.LoyaltyGoldAt ?? 0));

    /// <summary>What a customer's lifetime earnings make of them.</summary>
    public LoyaltyTier TierFor(int netEarned)
        => GoldAt > 0 && netEarned >= GoldAt ? LoyaltyTier.Gold
         : SilverAt > 0 && netEarned >= SilverAt ? LoyaltyTier.Silver
         : LoyaltyTier.Member;

    /// <summary>Bonus points, as a multiplier on the base earn.</summary>
    public static decimal MultiplierFor(LoyaltyTier tier) => tier switch
    {
        LoyaltyTier.Silver => SilverMultiplier,
        LoyaltyTier.Gold => GoldMultiplier,
        _ => 1m
    };
}
