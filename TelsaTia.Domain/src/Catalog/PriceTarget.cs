/*
 * Which price a PriceChange row altered; Branch and Batch rows also fill BranchId or BatchId.
 */
namespace TelsaTia.Domain.Catalog;

public enum PriceTarget
{
    Selling,
    Cost,
    Branch,
    Batch,
    Mrp,
}
