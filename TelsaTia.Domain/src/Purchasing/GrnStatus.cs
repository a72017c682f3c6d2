/*
 * State of a GRN; Completed is the same value as Received.
 */
namespace TelsaTia.Domain.Purchasing;

public enum GrnStatus
{
    Draft,
    Received,
    Completed = Received,
    Voided,
}
