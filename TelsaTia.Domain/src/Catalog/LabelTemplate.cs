using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>A saved shelf-label design, stored as JSON under a name.</summary>
public class LabelTemplate : SyncEntity
{
    public string Name { get; set; } = "";
    public string Json { get; set; } = "";
}
