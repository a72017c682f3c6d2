/*
 * Mutable form model for adding or editing a category; a new instance starts active, with an empty
 * name and no parent.
 */
namespace TelsaTia.Application.Masters;

/// <summary>Add/Edit payload for a category.</summary>
public sealed class CategoryEdit
{
    public Guid? Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public Guid? ParentId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
