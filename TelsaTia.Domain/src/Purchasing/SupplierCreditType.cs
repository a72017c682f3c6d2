/*
 * Source of a supplier credit: a payment or a purchase return.
 */
namespace TelsaTia.Domain.Purchasing;

public enum SupplierCreditType
{
    Payment,
    PurchaseReturn,
}
