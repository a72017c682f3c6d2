/*
 * Each switch a tenant can turn on is one bit of a 64-bit mask, so a tenant's features combine
 * with | and are tested with &.
 */
namespace TelsaTia.Domain.Features;

[Flags]
public enum FeatureFlags : long
{
    None = 0,
    InventoryControl = 1L << 0,
    BranchTransfers = 1L << 1,
    Batches = 1L << 2,
    ExpiryAlerts = 1L << 3,
    Loyalty = 1L << 4,
    AccountsReceivable = 1L << 5,
    CashManagement = 1L << 6,
    BankDeposits = 1L << 7,
    KitchenDisplay = 1L << 8,
    RecipeCosting = 1L << 9,
    RepairDesk = 1L << 10,
    Warranty = 1L << 11,
    SerialNumbers = 1L << 12,
    WeighedItems = 1L << 13,
    BlindClose = 1L << 14,
    MrpControl = 1L << 15,
    Prescriptions = 1L << 16,
    AgeVerification = 1L << 17,
    LiquorControl = 1L << 18,
    ExciseCompliance = 1L << 19,
    BlockSalesWithoutStock = 1L << 20,
    TillDocuments = 1L << 21,
    FiscalProvider_MR_MRA = 1L << 22,
    FiscalMyInvois = 1L << 23,
    /// <summary>
    /// These aliases reuse the bit of the switch they name, so they are the same flag and not new
    /// ones.
    /// </summary>
    SerialIMEI = SerialNumbers,
    Transfers = BranchTransfers,
    /// <summary>
    /// -1 sets all 64 bits, including bits that no switch names.
    /// </summary>
    All = -1L,
}
