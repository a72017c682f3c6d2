/*
 * Loyalty entry type; Earn, Redeem, Return and Adjust alias the four.
 */
namespace TelsaTia.Domain.Sales;

public enum LoyaltyKind
{
    Earned,
    Used,
    Returned,
    Adjusted,
    Earn = Earned,
    Redeem = Used,
    Return = Returned,
    Adjust = Adjusted,
}
