using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>What cash paid out of a drawer was spent on.</summary>
public class ExpenseCategory : SyncEntity
{
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
