using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

/// <summary>A branch's pin on the map; at most one per branch.</summary>
public class BranchLocation : TenantEntity
{
    public Guid BranchId { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
