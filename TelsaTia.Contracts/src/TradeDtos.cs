/*
 * Two immutable records: one is a party lookup with optional contact details and credit figures,
 * and the other is a sold invoice line whose quantities, price, discount and tax describe what can
 * still be returned.
 */
namespace TelsaTia.Contracts;
public sealed record PartyLookupDto(Guid Id, string Code, string Name, string? Phone, string? Email, decimal CreditLimit, decimal Balance);
/// <summary>
/// BatchId and BatchNo are nullable, so a line may carry no batch.
/// </summary>
public sealed record ReturnableLineDto(
    Guid LineId, Guid ProductId, string Description, Guid? BatchId, string? BatchNo,
    decimal SoldQty, decimal ReturnedQty, decimal ReturnableQty,
    decimal UnitPrice, decimal UnitDiscount, decimal TaxRate, bool AllowDecimal);
