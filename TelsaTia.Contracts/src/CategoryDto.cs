/*
 * Immutable category record whose optional ParentId can reference another category.
 */
namespace TelsaTia.Contracts;
public sealed record CategoryDto(Guid Id, string Name, Guid? ParentId, int SortOrder);
