/*
 * Carries one checkout payment: its method, amount and an optional reference.
 */
using TelsaTia.Domain.Sales;

namespace TelsaTia.Contracts;

public sealed record CheckoutPaymentRequest(PaymentMethod Method, decimal Amount, string? Reference);
