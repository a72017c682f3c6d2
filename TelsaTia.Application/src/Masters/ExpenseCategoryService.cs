/*
 * Reads, saves, deletes and restores the current tenant's expense categories through the injected
 * database context, taking the tenant from the current context. Listing pairs each category with a
 * count of the cash movements that name it. Saving demands a unique name, then either updates a
 * loaded category or adds a new one stamped with the tenant. Deletion only sets IsDeleted, and it
 * is refused while any unvoided cash movement uses the category; restoring clears the flag again.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>Expense categories: per-tenant editable list, no image. Plus the seeded
/// default list.</summary>
public sealed class ExpenseCategoryService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;

    public ExpenseCategoryService(IAppDbContext db, ICurrentContext ctx)
    {
        _db = db;
        _ctx = ctx;
    }

    /// <summary>Used-count is the number of expenses booked against each
    /// category.</summary>
    public async Task<IReadOnlyList<ExpenseCategoryRow>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        // IgnoreQueryFilters drops every global filter, so the tenant condition is added back by
        // hand to keep other tenants' rows out of the deleted-inclusive list.
        var query = includeDeleted
            ? _db.ExpenseCategories.IgnoreQueryFilters().Where(c => c.TenantId == _ctx.TenantId).AsNoTracking()
            : _db.ExpenseCategories.AsQueryable().AsNoTracking();

        var cats = await query.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync(ct);

        // One query for every category's expense count.
        var used = (await _db.CashMovements.AsNoTracking()
                .Where(m => m.CategoryId != null)
                .Select(m => m.CategoryId!.Value)
                .ToListAsync(ct))
            .GroupBy(x => x)
            .ToDictionary(g => g.Key, g => g.Count());

        // Categories with no movements get 0 from GetValueOrDefault, and the count does not look
        // at IsVoided, so three bookings with one voided still show 3.
        return cats
            .Select(c => new ExpenseCategoryRow(
                c.Id, c.Name, c.SortOrder, c.IsActive, c.IsDeleted,
                used.GetValueOrDefault(c.Id)))
            .ToList();
    }

    public async Task<Guid> SaveAsync(ExpenseCategoryEdit m, CancellationToken ct = default)
    {
        var name = Guard.Required(m.Name, "Name");

        // Excluding the edited record's own Id lets it keep its name, while a new category, which
        // has no Id, clashes with any same-named category the query can see.
        if (await _db.ExpenseCategories.AnyAsync(
                c => c.Name == name && c.Id != m.Id, ct))
            throw new AppException($"'{name}' already exists.", 400);

        ExpenseCategory c;
        if (m.Id is { } id)
        {
            c = await _db.ExpenseCategories.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Expense category");
        }
        else
        {
            // TenantId is set only here on creation; an edit keeps the tenant already stored.
            c = new ExpenseCategory { TenantId = _ctx.TenantId };
            _db.ExpenseCategories.Add(c);
        }

        c.Name = name;
        c.SortOrder = m.SortOrder;
        c.IsActive = m.IsActive;

        await _db.SaveChangesAsync(ct);
        return c.Id;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var cat = await SoftDelete.FindAnyAsync<ExpenseCategory>(_db.ExpenseCategories, _ctx.TenantId, id, ct);

        // Used categories are never deleted — history keeps the label.
        var used = await _db.CashMovements.AnyAsync(m => m.CategoryId == id && !m.IsVoided, ct);
        if (used)
            throw new AppException(
                $"'{cat.Name}' has expenses booked against it. Make it inactive instead.", 400);

        // Only the flag changes and the row stays, which is what lets RestoreAsync bring it back.
        cat.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        var c = await SoftDelete.FindAnyAsync<ExpenseCategory>(_db.ExpenseCategories, _ctx.TenantId, id, ct);
        c.IsDeleted = false;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>The seeded default list of generic expense categories.</summary>
    public static readonly string[] Defaults =
    [
        "Transport",
        "Tea / refreshments",
        "Cleaning",
        "Repairs",
        "Stationery",
        "Electricity / water",
        "Staff advance",
        "Other"
    ];
}
