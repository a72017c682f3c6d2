using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>A main category (no parent) or a sub category under one.</summary>
public class Category : SyncEntity
{
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public Guid? ParentId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
