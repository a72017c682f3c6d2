using TelsaTia.Domain.Sales;

namespace TelsaTia.Contracts;

/// <summary>
/// <para>All monetary values use <see cref="decimal"/>.</para>
/// </summary>
public sealed record CheckoutRequest(
    Guid ClientSaleId,
    SaleKind Kind,
    Guid? ReturnOfSaleId,
    OrderType OrderType,
    Guid? TableId,
    Guid? CustomerId,
    string? PrescriptionNo,
    string? PrescriberName,
    string? PatientName,
    string? Note,
    IReadOnlyList<CheckoutLineRequest> Lines,
    IReadOnlyList<CheckoutPaymentRequest> Payments,
    Guid? HeldOrderId = null,
    // The quotation this sale converts, if any.
    Guid? QuotationId = null,
    // The reason for a return.
    string? ReturnReason = null,
    // Independent discounts entered in the cart.
    decimal? BillDiscountPercent = null,
    decimal? BillDiscountAmount = null,
    // Manager approval PIN.
    string? OverridePin = null,
    // The cashier confirmed the buyer's age at checkout.
    bool AgeVerified = false,
    // The manager who approved an override.
    Guid? OverrideUserId = null);
