using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>A fixed price for one product within a customer group.</summary>
public class GroupPrice : SyncEntity
{
    public Guid GroupId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Price { get; set; }
}
