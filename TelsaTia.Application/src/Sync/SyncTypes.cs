/*
 * String names for the entity types the sync applier accepts, spelled exactly as the protocol
 * sends them. The values are wire format, so renaming one stops matching rows that still carry the
 * old spelling. They use camelCase: BranchPrice is "branchPrice".
 */
namespace TelsaTia.Application.Sync;

/// <summary>
/// The entity types this host's applier will accept, as the sync protocol spells them.
/// </summary>
public static class SyncTypes
{
    public const string Branch = "branch";
    public const string User = "user";
    public const string Category = "category";
    public const string Unit = "unit";
    public const string Tax = "tax";
    public const string Product = "product";
    public const string Barcode = "barcode";
    public const string BranchPrice = "branchPrice";
    public const string Batch = "batch";
    public const string ProductPrice = "productPrice";
    public const string ExpenseCategory = "expenseCategory";
    public const string Customer = "customer";
    /// <summary>
    /// The protocol calls dining tables "table".
    /// </summary>
    public const string Table = "table";
    public const string ScaleBarcodeProfile = "scaleBarcodeProfile";
    public const string DiscountRule = "discountRule";
    public const string CustomerGroup = "customerGroup";
    public const string GroupPrice = "groupPrice";
    public const string Supplier = "supplier";
}
