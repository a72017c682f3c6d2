/*
 * Carries one checkout line from the caller, naming product, quantity, optional price, discount
 * and optional batch.
 */
namespace TelsaTia.Contracts;

public sealed record CheckoutLineRequest(
    Guid ProductId, decimal Quantity, decimal? UnitPrice, decimal Discount = 0, Guid? BatchId = null,
    Guid? ReturnOfLineId = null,   // set on return lines
    string? Description = null,
    string? SerialNo = null);      // a unit's number
