/*
 * The kind of count a StockTake records in its Kind field.
 */
namespace TelsaTia.Domain.Inventory;

public enum StockTakeKind
{
}
