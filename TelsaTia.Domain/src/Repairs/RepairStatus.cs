/*
 * State of a repair job; HandedOver is another name for Delivered.
 */
namespace TelsaTia.Domain.Repairs;

public enum RepairStatus
{
    Received,
    Diagnosing,
    Quoted,
    Approved,
    InRepair,
    WaitingParts,
    Ready,
    Delivered,
    Rejected,
    Cancelled,
    Unrepaired,
    HandedOver = Delivered,
}
