/*
 * Lists, saves, soft-deletes and restores tax rows for the current tenant through the shared
 * database context. Saving upper-cases the code, checks the rate and uniqueness, clears the
 * default flag on other taxes, and copies the rate onto products that reference the tax, all in
 * one SaveChangesAsync call. Deletion is refused while any product references the tax.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

public sealed class TaxService(IAppDbContext db, ICurrentContext ctx)
{
    /// <summary>Saved taxes + how many products use each.</summary>
    public async Task<IReadOnlyList<TaxRow>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        // IgnoreQueryFilters drops every global filter, so the tenant condition is added back by
        // hand; otherwise the context's filters apply unchanged.
        var query = includeDeleted
            ? db.Taxes.IgnoreQueryFilters().Where(t => t.TenantId == ctx.TenantId)
            : db.Taxes.AsQueryable();
        var taxes = await query.AsNoTracking().OrderBy(t => t.Code).ToListAsync(ct);

        // Counts are grouped per TaxId in one query and matched in memory, so a tax with no
        // products gets 0; for example, three products on tax A and none on tax B yield 3 and 0.
        var use = await db.Products.AsNoTracking().Where(p => p.TaxId != null)
            .GroupBy(p => p.TaxId).Select(g => new { Key = g.Key, N = g.Count() }).ToListAsync(ct);

        return taxes.Select(t => new TaxRow(
            t.Id, t.Code, t.Name, t.Rate, t.IsDefault, t.IsActive, t.IsDeleted,
            use.FirstOrDefault(x => x.Key == t.Id)?.N ?? 0)).ToList();
    }

    public async Task<Guid> SaveAsync(TaxEdit m, CancellationToken ct = default)
    {
        // Upper-casing makes codes case-insensitive, so 'gst' is stored and compared as 'GST'.
        var code = Guard.Required(m.Code, "Code").ToUpperInvariant();
        // Bounds are inclusive: 0 and 100 pass, while 100.5 throws.
        if (m.Rate < 0 || m.Rate > 100) throw new AppException("Rate must be between 0 and 100 %.");

        // Excluding the row's own Id lets an existing tax keep its code when it is saved again.
        if (await db.Taxes.AnyAsync(t => t.Code == code && t.Id != m.Id, ct))
            throw new AppException($"Tax '{code}' already exists.");

        TelsaTia.Domain.Catalog.Tax t;
        if (m.Id is { } id)
        {
            t = await db.Taxes.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Tax");
        }
        else
        {
            t = new TelsaTia.Domain.Catalog.Tax { TenantId = ctx.TenantId };
            db.Taxes.Add(t);
        }

        t.Code = code; t.Name = Guard.Required(m.Name, "Name"); t.Rate = m.Rate; t.IsActive = m.IsActive;
        t.IsDefault = m.IsDefault;

        // single default across the tenant
        if (m.IsDefault)
            foreach (var other in await db.Taxes.Where(x => x.IsDefault && x.Id != t.Id).ToListAsync(ct))
                other.IsDefault = false;

        // keep products' cached rate in step
        foreach (var p in await db.Products.Where(p => p.TaxId == t.Id).ToListAsync(ct))
            p.TaxRate = t.Rate;

        await db.SaveChangesAsync(ct);
        return t.Id;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var t = await SoftDelete.FindAnyAsync<TelsaTia.Domain.Catalog.Tax>(db.Taxes, ctx.TenantId, id, ct);
        var used = await db.Products.CountAsync(p => p.TaxId == id, ct);
        if (used > 0) throw new AppException($"{used} product(s) use tax '{t.Code}'.");
        t.IsDeleted = true;
        // The flag is cleared so a deleted tax cannot stay the default, and restoring does not set
        // it back.
        t.IsDefault = false;
        await db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        var t = await SoftDelete.FindAnyAsync<TelsaTia.Domain.Catalog.Tax>(db.Taxes, ctx.TenantId, id, ct);
        if (await db.Taxes.AnyAsync(x => x.Code == t.Code, ct))
            throw new AppException($"An active tax '{t.Code}' already exists.");
        t.IsDeleted = false;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns null when the tax flagged as default is inactive.
    /// </summary>
    public async Task<TelsaTia.Domain.Catalog.Tax?> DefaultAsync(CancellationToken ct = default)
        => await db.Taxes.AsNoTracking().FirstOrDefaultAsync(t => t.IsDefault && t.IsActive, ct);
}
