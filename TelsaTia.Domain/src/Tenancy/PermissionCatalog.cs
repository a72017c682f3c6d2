namespace TelsaTia.Domain.Tenancy;

/// <summary>One permission with the name shown to people.</summary>
public sealed record PermissionInfo(Permission Value, string Name);

/// <summary>Every permission with its display name, and the defaults of each role.</summary>
public static class PermissionCatalog
{
    public static readonly IReadOnlyList<PermissionInfo> All = Enum.GetValues<Permission>()
        .Where(p => p != Permission.None)
        .Select(p => new PermissionInfo(p, Display(p)))
        .ToList();

    public static readonly Permission Everything = All.Aggregate(Permission.None, (a, p) => a | p.Value);

    /// <summary>The single flags that make up a combined value.</summary>
    public static IEnumerable<Permission> Split(Permission value) =>
        All.Select(p => p.Value).Where(p => (value & p) == p);

    /// <summary>What a role may do when the user has no custom permissions.</summary>
    public static Permission ForRole(UserRole role) => role switch
    {
        UserRole.Owner => Everything,
        UserRole.Manager => Everything & ~(Permission.LicenseManage | Permission.BusinessManage | Permission.DevSettings),
        _ => Cashier,
    };

    private const Permission Cashier = Permission.Sell | Permission.SellAtPos | Permission.Return
        | Permission.ApplyDiscount | Permission.LabelPrint | Permission.PosCashUpSelf | Permission.ShiftClose
        | Permission.StockCount | Permission.ReceiveTransfer | Permission.ReportsBasic;

    private static string Display(Permission p)
    {
        var s = p.ToString().Replace('_', ' ');
        return string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) && s[i - 1] != ' ' ? " " + c : c.ToString()));
    }
}
