/*
 * Manages a tenant's units of measure through EF Core. It lists them with a count of the products
 * that use each one, and saves them with a duplicate-code check while copying the code and decimal
 * setting onto linked products. It also soft-deletes and restores units. Each write changes
 * tracked entities and then calls SaveChangesAsync once, so unit and product edits are saved
 * together.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>Units of measure (Tally “Units” master): base units drive product defaults like
/// AllowDecimalQty, and the code is what a product's Unit text field carries.</summary>
public sealed class UnitService(IAppDbContext db, ICurrentContext ctx)
{
    public async Task<IReadOnlyList<UnitRow>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        // IgnoreQueryFilters removes every global filter so deleted rows appear, which is why the
        // TenantId condition is added here by hand.
        var q = includeDeleted ? db.Units.IgnoreQueryFilters().Where(u => u.TenantId == ctx.TenantId)
                               : db.Units.AsQueryable();
        var units = await q.AsNoTracking().OrderBy(u => u.Code).ToListAsync(ct);
        // product counts per unit id, for the "used by" column
        var use = await db.Products.AsNoTracking()
            .Where(p => p.UnitId != null)
            .GroupBy(p => p.UnitId)
            .Select(g => new { Key = g.Key, N = g.Count() })
            .ToListAsync(ct);
        // Each unit's count comes from a linear search of the grouped list, and units with no
        // products get 0.
        return units.Select(u => new UnitRow(u.Id, u.Code, u.Name, u.AllowDecimal, u.DecimalPlaces,
                                             u.IsActive, u.IsDeleted,
                                             use.FirstOrDefault(x => x.Key == u.Id)?.N ?? 0)).ToList();
    }

    public async Task<Guid> SaveAsync(UnitEdit m, CancellationToken ct = default)
    {
        // Codes are stored in lowercase, so "KG" and "kg" count as the same code in the duplicate
        // check.
        var code = Guard.Required(m.Code, "Code").ToLowerInvariant();
        // The unit being edited is excluded, so saving it with its own code passes. For a new unit
        // m.Id is null, so any unit with that code rejects the save.
        if (await db.Units.AnyAsync(u => u.Code == code && u.Id != m.Id, ct))
            throw new AppException($"Unit '{code}' already exists.");

        UnitOfMeasure u;
        if (m.Id is { } id)
        {
            u = await db.Units.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Unit");
        }
        else
        {
            u = new UnitOfMeasure { TenantId = ctx.TenantId };
            db.Units.Add(u);
        }

        u.Code = code;
        u.Name = Guard.Required(m.Name, "Name");
        u.AllowDecimal = m.AllowDecimal;
        // When decimals are allowed, places are clamped to 1–4, so 0 becomes 1 and 6 becomes 4.
        // Otherwise places are 0.
        u.DecimalPlaces = m.AllowDecimal ? Math.Clamp(m.DecimalPlaces, 1, 4) : 0;
        u.IsActive = m.IsActive;

        // Products carry a denormalised Unit code (Tally model) — mirror renames/behaviour onto
        // the products that use this unit so they keep reading correctly.
        var products = await db.Products.Where(p => p.UnitId == u.Id).ToListAsync(ct);
        foreach (var p in products)
        {
            p.Unit = u.Code;
            p.AllowDecimalQty = u.AllowDecimal;
        }
        await db.SaveChangesAsync(ct);
        return u.Id;
    }

    public static readonly (string Code, string Name, bool Decimal, int Places)[] Defaults =
    [
        ("pcs", "Pieces", false, 0),
        ("box", "Box", false, 0),
        ("pack", "Pack", false, 0),
        ("kg", "Kilogram", true, 3),
        ("g", "Gram", true, 0),
        ("l", "Litre", true, 3),
        ("ml", "Millilitre", true, 0),
        ("m", "Metre", true, 2),
    ];

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var u = await SoftDelete.FindAnyAsync(db.Units, ctx.TenantId, id, ct);
        var used = await db.Products.CountAsync(p => p.UnitId == id, ct);
        // A delete is refused while any product references the unit, and the message gives how
        // many do.
        if (used > 0) throw new AppException($"{used} product(s) use unit '{u.Code}'.");
        u.IsDeleted = true;
        await db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        var u = await SoftDelete.FindAnyAsync(db.Units, ctx.TenantId, id, ct);
        // A restore is refused when the filtered Units query already finds a unit with this code.
        if (await db.Units.AnyAsync(x => x.Code == u.Code, ct))
            throw new AppException($"An active unit '{u.Code}' already exists.");
        u.IsDeleted = false;
        await db.SaveChangesAsync(ct);
    }
}
