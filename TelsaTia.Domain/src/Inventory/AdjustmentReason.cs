/*
 * Why stock was adjusted; StockAdjustment.MovementFor maps each reason to a ledger movement type,
 * with Theft, Loss and RepairConsumption falling to AdjustmentOut.
 */
namespace TelsaTia.Domain.Inventory;

public enum AdjustmentReason
{
    Damage,
    Theft,
    Loss,
    Breakage,
    Expired,
    Found,
    Return,
    StockCount,
    WriteOff,
    OpeningStock,
    Production,
    GoodsReceipt,
    OpeningReversal,
    ReturnToSupplier,
    RepairConsumption,
    Received,
    TransferOut,
    Wastage,
}
