/*
 * State of a purchase return: draft, posted or cancelled.
 */
namespace TelsaTia.Domain.Purchasing;

public enum PurchaseReturnStatus
{
    Draft,
    Posted,
    Cancelled,
}
