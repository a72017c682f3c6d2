/*
 * Reads and writes supplier records for the current tenant through the shared database context.
 * Listing returns 50-row pages ordered by name, with an optional text filter and an option to
 * include soft-deleted rows. Saving loads or creates a supplier, fills in a generated code when
 * none is given, rejects a code already in use, and commits with one SaveChangesAsync call. Delete
 * and restore only flip the IsDeleted flag.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>Supplier master. Codes are tenant-assigned ("S0001").</summary>
public sealed class SupplierService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    public SupplierService(IAppDbContext db, ICurrentContext ctx) { _db = db; _ctx = ctx; }

    public async Task<PagedResult<SupplierRow>> ListAsync(string? q, bool includeDeleted, int page, CancellationToken ct = default)
    {
        // Pages are 1-based; zero or negative input becomes page 1, so Skip never receives a
        // negative count.
        page = Math.Max(1, page);
        // IgnoreQueryFilters drops every global filter on the set, so the tenant condition is
        // reapplied by hand to keep other tenants' rows out.
        var query = includeDeleted
            ? _db.Suppliers.IgnoreQueryFilters().Where(s => s.TenantId == _ctx.TenantId)
            : _db.Suppliers.AsQueryable();
        // Name matches anywhere, code only as a prefix, and phone anywhere when it is present.
        if (!string.IsNullOrWhiteSpace(q))
            query = query.Where(s => EF.Functions.Like(s.Name.ToLower(), $"%{q.ToLower()}%")
                || EF.Functions.Like(s.Code, $"{q}%") || (s.Phone != null && s.Phone.Contains(q)));

        // The total is counted on the filtered query before paging, so it covers all matches; for
        // example, page 3 skips 100 rows and takes up to 50.
        var total = await query.CountAsync(ct);
        var list = await query.AsNoTracking().OrderBy(s => s.Name).Skip((page - 1) * 50).Take(50)
            .Select(s => new SupplierRow(s.Id, s.Code, s.Name, s.ContactPerson, s.Phone, s.Email,
                s.PaymentTermsDays, s.IsActive, s.IsDeleted)).ToListAsync(ct);
        return new PagedResult<SupplierRow>(list, page, 50, total);
    }

    public async Task<SupplierEdit?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return s is null ? null : new SupplierEdit
        {
            Id = s.Id, Code = s.Code, Name = s.Name, ContactPerson = s.ContactPerson, Phone = s.Phone, Email = s.Email,
            Address = s.Address, TaxNo = s.TaxNo, PaymentTermsDays = s.PaymentTermsDays, Notes = s.Notes, IsActive = s.IsActive
        };
    }

    /// <summary>Create (Id null) or update. Empty Code is generated ("S0001").</summary>
    public async Task<Guid> SaveAsync(SupplierEdit m, CancellationToken ct = default)
    {
        var name = Guard.Required(m.Name, nameof(m.Name));
        // Generated codes are computed across deleted suppliers too, so a soft-deleted supplier's
        // number is not handed out again.
        var code = string.IsNullOrWhiteSpace(m.Code)
            ? await NextCodeAsync(_db.Suppliers.IgnoreQueryFilters().Where(x => x.TenantId == _ctx.TenantId).Select(x => x.Code), "S", ct)
            : m.Code.Trim().ToUpperInvariant();

        var dup = await _db.Suppliers.AnyAsync(x => x.Code == code && x.Id != m.Id, ct);
        if (dup) throw new AppException($"Code {code} is taken.", 400);

        Supplier s;
        if (m.Id is { } id)
        {
            s = await _db.Suppliers.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Supplier");
        }
        else
        {
            s = new Supplier { TenantId = _ctx.TenantId };
            _db.Suppliers.Add(s);
        }
        s.Code = code; s.Name = name; s.ContactPerson = m.ContactPerson;
        s.Phone = m.Phone?.Trim(); s.Email = m.Email?.Trim();
        // Negative payment terms are stored as 0.
        s.Address = m.Address; s.TaxNo = m.TaxNo; s.PaymentTermsDays = Math.Max(0, m.PaymentTermsDays);
        s.Notes = m.Notes; s.IsActive = m.IsActive;
        await _db.SaveChangesAsync(ct);
        return s.Id;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        (await SoftDelete.FindAnyAsync(_db.Suppliers, _ctx.TenantId, id, ct)).IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        (await SoftDelete.FindAnyAsync(_db.Suppliers, _ctx.TenantId, id, ct)).IsDeleted = false;
        await _db.SaveChangesAsync(ct);
    }

    internal static async Task<string> NextCodeAsync(IQueryable<string> codes, string prefix, CancellationToken ct)
    {
        // Suffixes that do not parse as integers count as 0. For example, S0007 and S0012 give a
        // maximum of 12, so the next code is S0013; with no codes it is S0001. D4 sets only a
        // minimum width, so S9999 is followed by S10000.
        var max = (await codes.Where(c => c != null && c.StartsWith(prefix)).ToListAsync(ct))
            .Select(c => int.TryParse(c[prefix.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        return $"{prefix}{(max + 1):D4}";
    }
}
