/*
 * Looks up a tenant's UTC offset in minutes and keeps each answer in one process-wide dictionary
 * for a minute, timed by the nowUtc the caller passes. Forget removes an entry so that the next
 * MinutesAsync call reads the database again.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>
/// A store's own timezone. Resolved and cached per tenant for a minute.
///
/// Bypasses the tenant query filter deliberately: a sync applying a
/// tenant's history must read THAT tenant's clock, not the ambient tenant's.
/// </summary>
public static class TenantClock
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, (int? Minutes, DateTime AtUtc)> Cache = new();

    /// <summary>Drop the cached answer for a tenant — call after that tenant's timezone
    /// changes, so its very next search is right instead of up to a minute stale.</summary>
    public static void Forget(Guid tenantId) => Cache.TryRemove(tenantId, out _);

    /// <returns>
    /// The tenant's offset from UTC in minutes — or <c>null</c> when it has not chosen a
    /// timezone yet.
    /// </returns>
    public static async Task<int?> MinutesAsync(
        IAppDbContext db, Guid tenantId, DateTime nowUtc, CancellationToken ct = default)
    {
        // An entry counts as fresh only while it is less than a minute old: stored at 12:00:00, a
        // call at 12:00:59 hits the cache, while one at 12:01:00 reads again.
        if (Cache.TryGetValue(tenantId, out var hit)
            && nowUtc - hit.AtUtc < TimeSpan.FromMinutes(1))
            return hit.Minutes;

        // An unknown tenant id also yields null here, the same as a tenant with no timezone, and
        // that null is cached too.
        var fresh = await db.Tenants.IgnoreQueryFilters().AsNoTracking()
            .Where(t => t.Id == tenantId)
            .Select(t => t.UtcOffsetMinutes)
            .FirstOrDefaultAsync(ct);

        Cache[tenantId] = (fresh, nowUtc);
        return fresh;
    }
}
