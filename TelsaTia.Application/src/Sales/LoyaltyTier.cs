namespace TelsaTia.Application.Sales;

/// <summary>
/// A loyalty member's rank, from net lifetime points (see LoyaltyRules.TierFor). Not stored: it is
/// worked out on every read.
/// </summary>
public enum LoyaltyTier
{
    Member = 0,
    Silver = 1,
    Gold = 2,
}
