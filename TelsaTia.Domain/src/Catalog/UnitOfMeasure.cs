using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

public class UnitOfMeasure : SyncEntity
{
    /// <summary>Lower-case code, e.g. "pcs"; products carry it as their Unit.</summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool AllowDecimal { get; set; }
    public int DecimalPlaces { get; set; }
    public bool IsActive { get; set; } = true;
}
