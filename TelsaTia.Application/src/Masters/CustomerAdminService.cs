/*
 * Serves the admin screens for customer records: paged search, loading one record for editing,
 * validated saving, soft delete and restore. Each query goes through the injected database
 * context, and the tenant from the current context is added by hand wherever query filters are
 * bypassed. Saving resolves the code, checks uniqueness, loads or creates the entity, copies the
 * edited fields and commits in one SaveChangesAsync call. Delete and restore only flip IsDeleted
 * on a record found even if already deleted.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>
/// Admin CRUD for customers. Saving validates code uniqueness, phone uniqueness and group existence.
/// </summary>
public sealed class CustomerAdminService
{
    IAppDbContext db;
    ICurrentContext ctx;

    public CustomerAdminService(IAppDbContext db, ICurrentContext ctx) { this.db = db; this.ctx = ctx; }

    public async Task<PagedResult<CustomerRow>> ListAsync(string? q, bool includeDeleted, int page,
        CancellationToken ct = default)
    {
        // A page of zero or below becomes 1, so the skip below is never negative.
        page = Math.Max(1, page);

        // IgnoreQueryFilters drops every model-level filter, so the tenant restriction is
        // reapplied explicitly here.
        var query = includeDeleted
            ? db.Customers.IgnoreQueryFilters().Where(c => c.TenantId == ctx.TenantId)
            : db.Customers.AsQueryable();

        // Name matches anywhere, code only as a prefix, phone anywhere; null codes and phones are
        // excluded rather than compared.
        if (!string.IsNullOrWhiteSpace(q))
            query = query.Where(c => EF.Functions.Like(c.Name.ToLower(), $"%{q.ToLower()}%")
                || (c.Code != null && EF.Functions.Like(c.Code, $"{q}%"))
                || (c.Phone != null && c.Phone.Contains(q)));

        // Counted on the filtered query before paging, so the total covers all matches.
        var total = await query.CountAsync(ct);

        // Fixed page size of 50: page 3 skips 100 rows and takes rows 101 to 150.
        var rows = await query.AsNoTracking()
            .OrderBy(c => c.Name)
            .Skip((page - 1) * 50).Take(50)
            .Select(c => new CustomerRow(c.Id, c.Code, c.Name, c.Phone, c.Kind, c.CreditLimit, c.PaymentTermsDays,
                c.IsActive, c.IsDeleted))
            .ToListAsync(ct);

        return new PagedResult<CustomerRow>(rows, page, 50, total);
    }

    public async Task<CustomerEdit?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var c = await db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return c is null ? null : new CustomerEdit
        {
            Id = c.Id, Code = c.Code, Name = c.Name, Phone = c.Phone, Email = c.Email, Address = c.Address,
            TaxNo = c.TaxNo, Kind = c.Kind, GroupId = c.GroupId, CreditLimit = c.CreditLimit,
            PaymentTermsDays = c.PaymentTermsDays, Notes = c.Notes, IsActive = c.IsActive,
        };
    }

    public async Task<Guid> SaveAsync(CustomerEdit m, CancellationToken ct = default)
    {
        var name = Guard.Required(m.Name, "Name");
        if (m.CreditLimit < 0) throw new AppException("Credit limit cannot be negative.", 400);

        // A blank code is generated from every code in the tenant, deleted customers included; a
        // given code is trimmed and upper-cased.
        var code = string.IsNullOrWhiteSpace(m.Code)
            ? await SupplierService.NextCodeAsync(db.Customers.IgnoreQueryFilters().Where(x => x.TenantId == ctx.TenantId).Select(x => x.Code), "C", ct)
            : m.Code.Trim().ToUpperInvariant();

        // Excluding m.Id lets an edited customer keep its own code.
        if (await db.Customers.AnyAsync(x => x.Code == code && x.Id != m.Id, ct))
            throw new AppException($"Code {code} is taken.", 400);

        var phone = m.Phone?.Trim();
        // An empty or missing phone skips the check, so many customers may have no phone.
        if (!string.IsNullOrEmpty(phone) && await db.Customers.AnyAsync(x => x.Phone == phone && x.Id != m.Id, ct))
            throw new AppException($"Another customer already uses phone {phone}.", 400);

        Customer c;
        if (m.Id is { } id)
        {
            // Loaded with tracking so the assignments below are saved.
            c = await db.Customers.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Customer");
        }
        else
        {
            c = new Customer { TenantId = ctx.TenantId };
            db.Customers.Add(c);
        }

        c.Code = code; c.Name = name; c.Phone = phone;
        c.Email = m.Email?.Trim(); c.Address = m.Address; c.TaxNo = m.TaxNo;
        // Throws before SaveChangesAsync, so an unknown group writes nothing.
        if (m.GroupId is { } gid && !await db.CustomerGroups.AnyAsync(g => g.Id == gid, ct))
            throw new AppException("That customer group no longer exists.", 400);

        c.Kind = m.Kind; c.GroupId = m.GroupId; c.CreditLimit = m.CreditLimit;
        // Negative payment terms are stored as 0.
        c.PaymentTermsDays = Math.Max(0, m.PaymentTermsDays); c.Notes = m.Notes; c.IsActive = m.IsActive;

        await db.SaveChangesAsync(ct);
        return c.Id;
    }

    /// Soft delete, and refused while the customer's account balance is not zero.
    public async Task DeleteAsync(Guid id, decimal balance, CancellationToken ct = default)
    {
        // The balance is supplied by the caller, not read from the database here.
        if (balance != 0)
            throw new AppException($"The customer's account balance is {balance:N2}. Settle it before deleting.", 400);

        (await SoftDelete.FindAnyAsync(db.Customers, ctx.TenantId, id, ct)).IsDeleted = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Unlike delete, restoring has no balance check.
    /// </summary>
    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        (await SoftDelete.FindAnyAsync(db.Customers, ctx.TenantId, id, ct)).IsDeleted = false;
        await db.SaveChangesAsync(ct);
    }
}
