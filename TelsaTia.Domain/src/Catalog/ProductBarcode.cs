using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>A code printed on a product; a case or pack code stands for PackQty units.</summary>
public class ProductBarcode : SyncEntity
{
    public Guid ProductId { get; set; }
    public string Code { get; set; } = "";
    public decimal PackQty { get; set; } = 1;
}
