namespace TelsaTia.Domain.Features;

/// <summary>The feature switches a new tenant starts with for its industry pack.</summary>
public static class IndustryPresets
{
    private const FeatureFlags Common = FeatureFlags.InventoryControl | FeatureFlags.BranchTransfers
        | FeatureFlags.CashManagement | FeatureFlags.BankDeposits | FeatureFlags.AccountsReceivable
        | FeatureFlags.Loyalty | FeatureFlags.TillDocuments;

    /// <summary>Every switch this build carries code for.</summary>
    private static readonly FeatureFlags Built = Enum.GetValues<FeatureFlags>()
        .Where(f => f != FeatureFlags.All)
        .Aggregate(FeatureFlags.None, (a, f) => a | f);

    public static FeatureFlags For(IndustryPack pack) => pack switch
    {
        IndustryPack.Restaurant => Common | FeatureFlags.KitchenDisplay | FeatureFlags.RecipeCosting,
        IndustryPack.Pharmacy => Common | FeatureFlags.Batches | FeatureFlags.ExpiryAlerts
            | FeatureFlags.MrpControl | FeatureFlags.Prescriptions,
        IndustryPack.Grocery => Common | FeatureFlags.Batches | FeatureFlags.ExpiryAlerts | FeatureFlags.WeighedItems,
        _ => Common,
    };

    /// <summary>Drops any bit that names no switch of this build.</summary>
    public static FeatureFlags OnlyBuilt(FeatureFlags features) => features & Built;
}
