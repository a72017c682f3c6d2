using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

/// <summary>A table in a branch's dining room.</summary>
public class DiningTable : TenantEntity
{
    public Guid BranchId { get; set; }
    public string Name { get; set; } = "";
    public string? Area { get; set; }
    public int Seats { get; set; }
    public bool IsActive { get; set; } = true;
}
