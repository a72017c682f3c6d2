namespace TelsaTia.Application.Masters;

/// <summary>List row for the Categories screen.</summary>
public sealed record CategoryRow(Guid Id, string Code, string Name, Guid? ParentId, string? ParentName,
    int SortOrder, bool IsActive, bool IsDeleted, int ProductCount);
