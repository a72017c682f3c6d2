/*
 * Tags are lowercase, dot-separated strings; being const, each value is compiled into the code
 * that references it, so changing one requires rebuilding every referencing assembly.
 */
namespace TelsaTia.Contracts;

/// <summary>
/// Stable string tags identifying each kind of sync message.
/// </summary>
public static class SyncMessageTypes
{
    public const string SaleCompleted = "sale.completed";

    public const string ShiftUpserted = "shift.upserted";

    public const string StockAdjusted = "stock.adjusted";

    public const string CustomerUpserted = "customer.upserted";

    public const string CashMovement = "cash.movement";

    public const string ErrorLogged = "error.logged";

    public const string AuditLogged = "audit.logged";

    public const string DocGrn = "doc.grn";

    /// <summary>
    /// Send and receive share the doc.transfer prefix.
    /// </summary>
    public const string DocTransferSend = "doc.transfer.send";

    public const string DocTransferReceive = "doc.transfer.receive";

    public const string QuotationSaved = "quotation.saved";

    /// <summary>
    /// Unlike the constant's name, the tag carries no change verb.
    /// </summary>
    public const string KitchenTicketChanged = "kitchen.ticket";
}
