/*
 * Fetches one tenant's row by id even when it is soft-deleted, and throws NotFoundException
 * carrying the entity type's name if no row matches.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>Locate a row that may already be soft-deleted, so Restore / Delete can act on it.</summary>
internal static class SoftDelete
{
    public static async Task<T> FindAnyAsync<T>(DbSet<T> set, Guid tenantId, Guid id, CancellationToken ct) where T : SyncEntity
    {
        // With every global query filter ignored, only the TenantId comparison keeps this lookup
        // inside the tenant.
        var row = await set.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
        return row ?? throw new NotFoundException(typeof(T).Name);
    }
}
