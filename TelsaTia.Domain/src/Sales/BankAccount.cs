using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>A bank account that cash is deposited into.</summary>
public class BankAccount : TenantEntity
{
    public string Name { get; set; } = "";
    public string? BankName { get; set; }
    public string? AccountNo { get; set; }
    public string? BranchName { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Soft delete; the service filters on it itself, so deleted accounts can be listed and restored.</summary>
    public bool IsDeleted { get; set; }
}
