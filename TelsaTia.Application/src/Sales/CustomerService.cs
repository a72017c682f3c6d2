/*
 * Serves counter customer lookups. Search covers active customers only and returns at most 30
 * matches, ordered by name and projected straight to CustomerDto. Quick-add first looks for an
 * exact phone match and returns that record untouched. Only when there is no match does it build a
 * new customer for the current tenant, enqueue a customer.upserted outbox message and save.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Customer master — search by name or phone, and quick-add from the sale.
/// </summary>
public sealed class CustomerService
{
    private readonly IAppDbContext db;
    private readonly ICurrentContext ctx;
    private readonly IClock clock;
    private readonly IOutbox outbox;

    public CustomerService(IAppDbContext db, ICurrentContext ctx, IClock clock, IOutbox outbox)
    { this.db = db; this.ctx = ctx; this.clock = clock; this.outbox = outbox; }

    public async Task<IReadOnlyList<CustomerDto>> SearchAsync(string? q, CancellationToken ct = default)
    {
        var query = db.Customers.AsNoTracking().Where(c => c.IsActive);
        // With a null, empty or whitespace query no text filter is added, so the result is simply
        // the first 30 active customers by name.
        if (!string.IsNullOrWhiteSpace(q))
            query = query.Where(c => EF.Functions.Like(c.Name.ToLower(), $"%{q.ToLower()}%")
                                  || (c.Phone != null && c.Phone.Contains(q)));
        return await query.OrderBy(c => c.Name).Take(30)
            .Select(c => new CustomerDto(c.Id, c.Name, c.Phone, c.Email, c.Kind, c.CreditLimit))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Quick-add at the counter. If a person with the same phone already
    /// exists, return THAT record instead of creating a duplicate — a
    /// regular's second purchase must not split their history.
    /// </summary>
    public async Task<CustomerDto> QuickAddAsync(QuickCustomerRequest req, CancellationToken ct = default)
    {
        var name = Guard.Required(req.Name, "Customer name");
        var phone = req.Phone?.Trim();

        // The phone is trimmed first, so a phone of only whitespace counts as absent and always
        // leads to a new record.
        if (!string.IsNullOrEmpty(phone))
        {
            // The match is exact on the trimmed phone and does not check IsActive, so an inactive
            // customer's record can be returned. In that case the request's name and email are
            // ignored.
            var existing = await db.Customers.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Phone == phone, ct);
            if (existing is not null)
                return new CustomerDto(existing.Id, existing.Name, existing.Phone,
                    existing.Email, existing.Kind, existing.CreditLimit);
        }

        var c = new Customer
        {
            TenantId = ctx.TenantId, Name = name, Phone = phone,
            Email = req.Email?.Trim(), UpdatedAtUtc = clock.UtcNow
        };
        db.Customers.Add(c);
        outbox.Enqueue("customer.upserted", c.Id, c);
        await db.SaveChangesAsync(ct);

        return new CustomerDto(c.Id, c.Name, c.Phone, c.Email, c.Kind, c.CreditLimit);
    }
}
