/*
 * Works out the signed-in user's permission flags from their active user row and answers has,
 * require and list questions from them. CurrentAsync loads once per instance and keeps the result,
 * so later calls reuse it and do not see later edits to the row. While the replay scope is active,
 * every HasAsync and RequireAsync call passes.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Sync;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>
/// Resolves what the CURRENT user can do, from the database.
///
/// Cached per instance (one per HTTP request / per command).
///
/// Deliberately reads the permissions from the database, not from the token:
/// a claim can linger after a revoke, while the DB row is the truth.
/// </summary>
public sealed class PermissionService
{
    private readonly IAppDbContext db;
    private readonly ICurrentContext ctx;
    private readonly ReplayScope replay;
    /// <summary>
    /// Null until CurrentAsync first runs; after that it also holds Permission.None for a missing
    /// or inactive user, so that case is not queried again.
    /// </summary>
    private Permission? _current;

    public PermissionService(IAppDbContext db, ICurrentContext ctx, ReplayScope replay)
    {
        this.db = db;
        this.ctx = ctx;
        this.replay = replay;
    }

    public async Task<Permission> CurrentAsync(CancellationToken ct = default)
    {
        if (_current is { } cached) return cached;

        var uid = ctx.UserId;
        if (uid is null) return (_current = Permission.None).Value;

        var u = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == uid && x.IsActive, ct);
        return (_current = u?.EffectivePermissions ?? Permission.None).Value;
    }

    public async Task<bool> HasAsync(Permission p, CancellationToken ct = default)
    {
        // Replaying history bypasses the permission check: that action
        // already passed it when it was first accepted.
        if (replay.Active) return true;

        // Every bit of p must be held, not just one: asking for ApproveVoid | ApproveRefund while
        // holding only ApproveVoid is false, and asking for 0 is always true.
        return (await CurrentAsync(ct) & p) == p;
    }

    public async Task RequireAsync(Permission p, CancellationToken ct = default)
    {
        if (await HasAsync(p, ct)) return;

        // Only a catalog entry equal to p as a whole supplies the name; a combination of several
        // flags falls back to the enum's own ToString text.
        var name = Domain.Tenancy.PermissionCatalog.All
            .FirstOrDefault(x => x.Value == p)?.Name ?? p.ToString();

        // 403, not 400: the cashier IS signed in, so "log in again" would be wrong advice.
        // The thing they tried is real — they just need a manager to say yes.
        throw new AppException($"You do not have permission: {name}. Ask a manager.", 403);
    }

    /// <summary>What they may do, by name.</summary>
    public async Task<IReadOnlyList<string>> NamesAsync(CancellationToken ct = default) =>
        Domain.Tenancy.PermissionCatalog.Split(await CurrentAsync(ct)).Select(p => p.ToString()).ToList();
}
