/*
 * Whether a shift is open or closed.
 */
namespace TelsaTia.Domain.Sales;

public enum ShiftStatus
{
    Open,
    Closed,
}
