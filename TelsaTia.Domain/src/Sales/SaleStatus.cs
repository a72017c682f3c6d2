/*
 * Sale state; Committed and Posted are both names for Completed.
 */
namespace TelsaTia.Domain.Sales;

public enum SaleStatus
{
    Draft,
    Completed,
    Voided,
    Committed = Completed,
    Posted = Completed,
}
