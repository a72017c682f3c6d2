using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Desk context for a Checkout call — which branch is being sold from, which
/// terminal, and whether the till must be open.
/// </summary>
/// <param name="SettleRemainderAs">The tender that settles the remainder; omitted, it settles in cash.</param>
/// <param name="ApplyCustomerCredit">Settle the order against the customer's own account.</param>
/// <param name="PricingAuthorised">A price override has already been authorised.</param>
/// <param name="SkipAutoDiscounts">Automatic discounts are not applied.</param>
public sealed record CheckoutOptions(
    Guid?          BranchId          = null,
    Guid?          TerminalId        = null,
    bool           RequireShift      = true,
    PaymentMethod? SettleRemainderAs   = null,
    string?        RemainderReference = null,
    bool           ApplyCustomerCredit = false,
    bool           PricingAuthorised   = false,
    bool           SkipAutoDiscounts   = false);
