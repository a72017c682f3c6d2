/*
 * Kind of a stock ledger entry; CustomerReturn is another name for SalesReturn.
 */
namespace TelsaTia.Domain.Inventory;

public enum MovementType
{
    Sale,
    SalesReturn,
    Receipt,
    SupplierReturn,
    Wastage,
    AdjustmentIn,
    AdjustmentOut,
    OpeningBalance,
    TransferIn,
    TransferOut,
    CustomerReturn = SalesReturn,
}
