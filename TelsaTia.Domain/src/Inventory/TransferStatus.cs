/*
 * Transfer lifecycle; Posted is another name for Received, not a fifth state.
 */
namespace TelsaTia.Domain.Inventory;

public enum TransferStatus
{
    Draft,
    InTransit,
    Received,
    Cancelled,
    Posted = Received,
}
