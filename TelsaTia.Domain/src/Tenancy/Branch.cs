using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

/// <summary>One outlet of a tenant. The code prints on every document number.</summary>
public class Branch : SyncEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; } = true;
}
