/*
 * Purchase order state; Completed and Partial alias Received and PartiallyReceived.
 */
namespace TelsaTia.Domain.Purchasing;

public enum PurchaseOrderStatus
{
    Draft,
    Approved,
    Sent,
    PartiallyReceived,
    Received,
    Closed,
    Cancelled,
    Completed = Received,
    Partial = PartiallyReceived,
}
