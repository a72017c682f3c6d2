/*
 * Immutable record pairing a point balance and tier with the settings for earning and redeeming
 * points.
 */
namespace TelsaTia.Contracts;
public sealed record LoyaltyDto(bool Enabled, int Balance, string Tier, decimal PointValue, int MinRedeem, int MaxRedeemPercent, decimal EarnEvery);
