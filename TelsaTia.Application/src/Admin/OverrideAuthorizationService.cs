/*
 * Checks a second staff member's own PIN so they can sign off one sensitive action, and counts
 * failed guesses against both that approver's account and the till the PIN was typed on.
 * ApproversAsync only narrows the picker list. TryAuthorizeAsync does the real check in a fixed
 * order: lockout test, user lookup, PIN verify, then permission test. VerifyAsync reuses
 * TryAuthorizeAsync, so both share the same LoginAttempts buckets and keys.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>
/// One-shot elevation: verify an approver’s PIN for a single action WITHOUT
/// disturbing the current session, and return success. No override token to
/// mint, replay, or leak — each sensitive command re-proves the approver.
/// </summary>
public sealed class OverrideAuthorizationService(
    IAppDbContext db, IPasswordHasher hasher, LoginAttempts attempts,
    ICurrentContext ctx, IClock clock)
{
    // The bits that mean "may approve a sensitive action". Note this gates on the
    // SPECIFIC permission being approved (verified at the call), not on generic role.
    private const Permission AnyOverride =
        Permission.ApproveVoid | Permission.ApproveRefund | Permission.ApproveBigDiscount;

    /// <summary>Users allowed to approve an override — for the cashier's picker. They still
    /// type their own PIN; this only narrows the list.</summary>
    public async Task<IReadOnlyList<ApproverDto>> ApproversAsync(CancellationToken ct = default) =>
        (await db.Users.AsNoTracking()
            .Where(u => u.IsActive && u.PinHash != null)
            .ToListAsync(ct))
            .Where(u => u.Id != ctx.UserId && (u.EffectivePermissions & AnyOverride) != 0)
            .OrderBy(u => u.FullName)
            .Select(u => new ApproverDto(u.Id, u.FullName, u.Role.ToString()))
            .ToList();

    /// <summary>
    /// Verify an approver's OWN login PIN to elevate a sensitive action. The key rule: the
    /// signed-in user cannot approve their own action — so they type the PIN of a
    /// SEPARATE user. That approver must be an active user with the required permission;
    /// checking never changes the session.
    ///
    /// Returns the approver (so the caller can record who signed off) or null if not authorised.
    /// </summary>
    public async Task<AppUser?> TryAuthorizeAsync(
        Guid userId, string pin, Permission required, CancellationToken ct = default)
    {
        // A missing id or a blank PIN returns null before any bucket is checked or charged, so
        // such calls never add to a lockout.
        if (userId == Guid.Empty || string.IsNullOrWhiteSpace(pin)) return null;

        // A wrong PIN against a manager's account is still a guess against THEIR account,
        // so it counts toward THEIR bucket, and toward the till it was typed on.
        var now = clock.UtcNow;
        var userKey = "ovr:" + userId;
        // Every request without a terminal id shares the single ovr-till:web bucket, so failures
        // from different browser sessions add up together.
        var tillKey = "ovr-till:" + (ctx.TerminalId?.ToString() ?? "web");

        // Both buckets are tested before the user row is read or the PIN is verified.
        await attempts.ThrowIfLockedAsync(userKey, now, ct);
        await attempts.ThrowIfLockedAsync(tillKey, now, ct);

        var u = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId && x.IsActive && x.PinHash != null, ct);
        // An unknown or inactive user, the signed-in user approving themselves, and a wrong PIN
        // all look the same to the caller, and each is charged to both buckets; self-approval is
        // charged even when the PIN is right.
        if (u is null || u.Id == ctx.UserId || !hasher.Verify(u.PinHash!, pin))
        {
            await attempts.FailedAsync(userKey, now, ct);
            await attempts.FailedAsync(tillKey, now, ct);
            return null;
        }
        // A correct PIN from a user who lacks the required permission returns null without
        // touching either bucket: no failure is recorded and no success is reported.
        if (!u.Can(required)) return null;

        // Success reaches both buckets only after the PIN and the permission have both passed.
        await attempts.SucceededAsync(userKey, ct);
        await attempts.SucceededAsync(tillKey, ct);
        return u;
    }

    /// <summary>Just check an approver's own PIN.</summary>
    public async Task<ApproverDto?> VerifyAsync(Guid userId, string pin, CancellationToken ct = default)
    {
        // Passes 0, meaning no permission bits, as the required permission, so this still goes
        // through the same lookup, self-approval test and attempt counting as TryAuthorizeAsync.
        var u = await TryAuthorizeAsync(userId, pin, 0, ct);
        return u is null ? null : new ApproverDto(u.Id, u.FullName, u.Role.ToString());
    }

}
