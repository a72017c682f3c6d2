/*
 * Manages the current tenant's category rows through the injected database context. Listing loads
 * every category and every product's category ids into memory, then derives each row's parent name
 * and usage count. Saving checks the name, the depth of the parent and that the name is unique at
 * its level before it inserts or updates a tracked entity. Deleting and restoring only change
 * IsDeleted, after checking for dependent products and children or for a present parent.
 */
using TelsaTia.Domain.Catalog;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>
/// Two-level category tree (main => sub categories).
/// Rules: only roots can be given sub categories; only leaves can be deleted;
/// names are unique per level.
/// </summary>
public sealed class CategoryService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    public CategoryService(IAppDbContext db, ICurrentContext ctx) { _db = db; _ctx = ctx; }

    public async Task<IReadOnlyList<CategoryRow>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        // IgnoreQueryFilters drops every global filter on the entity, so the tenant condition is
        // added again by hand.
        var q = includeDeleted
            ? _db.Categories.IgnoreQueryFilters().Where(c => c.TenantId == _ctx.TenantId)
            : _db.Categories.AsQueryable();

        var all = await q.AsNoTracking().ToListAsync(ct);
        // Parent names come only from this loaded set, so a sub category whose parent is missing
        // gets a null ParentName and sorts under its own name.
        var names = all.ToDictionary(c => c.Id, c => c.Name);

        // A product counts toward both of its ids: one with CategoryId A and SubCategoryId B adds
        // 1 to A's row and 1 to B's.
        var productCategories = await _db.Products.AsNoTracking()
            .Select(p => new { p.CategoryId, p.SubCategoryId })
            .ToListAsync(ct);

        // Sort each main category before its sub categories, then by sort order and name.
        return all
            .Select(c => new CategoryRow(c.Id, c.Code, c.Name, c.ParentId,
                c.ParentId == null ? null : names.GetValueOrDefault(c.ParentId.Value),
                c.SortOrder, c.IsActive, c.IsDeleted,
                productCategories.Count(p => p.CategoryId == c.Id || p.SubCategoryId == c.Id)))
            .OrderBy(c => c.ParentName ?? c.Name).ThenBy(c => c.ParentId.HasValue ? 1 : 0)
            .ThenBy(c => c.SortOrder).ThenBy(c => c.Name)
            .ToList();
    }

    public async Task<Guid> SaveAsync(CategoryEdit m, CancellationToken ct = default)
    {
        var name = Guard.Required(m.Name, nameof(m.Name));

        if (m.ParentId is { } parentId)
        {
            // Only edits can hit this, since a new category has a null Id.
            if (m.Id == parentId) throw new AppException("A category cannot be its own parent.");
            var parent = await _db.Categories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == parentId, ct)
                         ?? throw new NotFoundException("Parent category");
            // The parent must itself be a root, which keeps the tree at two levels.
            if (parent.ParentId != null)
                throw new AppException("Only two levels: pick a main category as the parent.");

            if (m.Id is { } id)
            {
                // Moving a root that has children under another root would create a third level.
                bool hasChildren = await _db.Categories.AnyAsync(c => c.ParentId == id, ct);
                if (hasChildren) throw new AppException("This category has sub categories, so it cannot become a sub category itself.");
            }
        }

        // With EF Core null semantics, a null ParentId matches other roots, and the Id test
        // excludes the row being edited.
        bool dup = await _db.Categories.AnyAsync(
            c => c.Name == name && c.ParentId == m.ParentId && c.Id != m.Id, ct);
        if (dup) throw new AppException($"'{name}' already exists at this level.");

        Category entity;
        if (m.Id is { } eid)
            entity = await _db.Categories.FirstOrDefaultAsync(x => x.Id == eid, ct)
                     ?? throw new NotFoundException("Category");
        else
        {
            // TenantId is set only on insert, and updates leave it unchanged.
            entity = new Category { TenantId = _ctx.TenantId };
            _db.Categories.Add(entity);
        }

        entity.Name = name;
        // A blank code is stored as null, and " ab " becomes "AB".
        entity.Code = string.IsNullOrWhiteSpace(m.Code) ? null : m.Code.Trim().ToUpperInvariant();
        entity.ParentId = m.ParentId;
        entity.SortOrder = m.SortOrder;
        entity.IsActive = m.IsActive;
        await _db.SaveChangesAsync(ct);
        return entity.Id;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var c = await SoftDelete.FindAnyAsync(_db.Categories, _ctx.TenantId, id, ct);

        // Both main and sub references block deletion, which matches the counting in ListAsync.
        int products = await _db.Products.CountAsync(p => p.CategoryId == id || p.SubCategoryId == id, ct);
        if (products > 0)
            throw new AppException($"{products} product(s) use '{c.Name}'. Move them to another category first.");

        if (await _db.Categories.AnyAsync(x => x.ParentId == id, ct))
            throw new AppException($"'{c.Name}' still has sub categories. Delete or move them first.");

        // The row is kept and only flagged.
        c.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        var c = await SoftDelete.FindAnyAsync(_db.Categories, _ctx.TenantId, id, ct);

        // The parent must be found by the normal filtered query, or else the restore is refused
        // and the row stays deleted.
        if (c.ParentId is { } pid && !await _db.Categories.AnyAsync(x => x.Id == pid, ct))
            throw new AppException("Restore the parent category first.");

        c.IsDeleted = false;
        await _db.SaveChangesAsync(ct);
    }
}
