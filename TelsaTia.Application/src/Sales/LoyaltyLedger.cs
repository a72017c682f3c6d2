using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>One earn/adjust line on a customer statement.</summary>
public sealed record LoyaltyLine(DateTime AtUtc, LoyaltyKind Kind, int Points,
    string? SaleDocumentNo, string? Note);

/// <summary>The full statement for one customer.</summary>
public sealed record LoyaltyStatement(Guid CustomerId, int Balance, int NetEarned,
    LoyaltyTier Tier, IReadOnlyList<LoyaltyLine> Lines);

/// <summary>A customer + balance, for the top-N board.</summary>
public sealed record LoyaltyTopRow(Guid CustomerId, string Name, string? Phone,
    int Balance, int NetEarned, LoyaltyTier Tier);
