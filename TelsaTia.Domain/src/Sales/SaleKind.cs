/*
 * Sale document kind; Refund, SaleReturn and SalesReturn all equal Return.
 */
namespace TelsaTia.Domain.Sales;

public enum SaleKind
{
    Sale,
    Return,
    Invoice,
    CreditNote,
    SaleReturn = Return,
    SalesReturn = Return,
    Refund = Return,
    Original = Sale,
}
