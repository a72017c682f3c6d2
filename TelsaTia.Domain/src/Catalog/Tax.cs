using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

public class Tax : SyncEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Percentage, 0..100.</summary>
    public decimal Rate { get; set; }
    /// <summary>At most one tax of a tenant is the default.</summary>
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
