using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Licensing;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>User accounts. Adding or re-enabling a user is checked against the plan's user limit. An
/// owner may hand out per-user permission overrides ("you may delete but not edit").</summary>
public sealed class UserService(IAppDbContext db, ICurrentContext ctx, IPasswordHasher hasher,
    LicenseService license, AuditLogService audit)
{
    public async Task<IReadOnlyList<UserRow>> ListAsync(CancellationToken ct = default)
    {
        var branches = await db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        return (await db.Users.AsNoTracking().OrderBy(u => u.FullName).ToListAsync(ct))
            .Select(u => new UserRow(u.Id, u.FullName, u.Email, u.Role,
                u.BranchId is { } b ? branches.GetValueOrDefault(b) : "All branches", u.PinHash != null,
                u.IsActive, u.CustomPermissions, PermissionCatalog.Split(u.EffectivePermissions).Count()))
            .ToList();
    }

    /// <summary>One user, for the edit form: identity plus the resolved toggle list, so an owner can
    /// see at a glance exactly what this person may currently do.</summary>
    public async Task<UserEdit?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var u = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return u is null ? null : new UserEdit
        {
            Id = u.Id, FullName = u.FullName, Email = u.Email, Role = u.Role, BranchId = u.BranchId,
            IsActive = u.IsActive, CustomPermissions = u.CustomPermissions,
            Permissions = PermissionCatalog.Split(u.EffectivePermissions).ToList(),
        };
    }

    /// <summary>Save the edit form. Nobody can be made owner from here, users cannot change their own
    /// role or permissions, and the owner's own record is never clipped or demoted from here.</summary>
    public async Task UpdateAsync(UserEdit m, CancellationToken ct = default)
    {
        var u = await db.Users.FirstOrDefaultAsync(x => x.Id == m.Id, ct) ?? throw new NotFoundException("User");
        var self = u.Id == ctx.UserId;
        u.FullName = Guard.Required(m.FullName, "Name");

        if (u.Role != UserRole.Owner && !self)
        {
            if (m.Role == UserRole.Owner) throw new AppException("There can only be one owner.");
            if (m.IsActive && !u.IsActive) await license.RequireHeadroomAsync(LimitKind.Users, 1, ct);
            u.Role = m.Role;
            u.BranchId = m.BranchId;
            u.IsActive = m.IsActive;
            u.CustomPermissions = m.CustomPermissions;
            u.Permissions = m.CustomPermissions
                ? m.Permissions.Aggregate(Permission.None, (a, p) => a | p) & PermissionCatalog.Everything
                : Permission.None;
        }
        else if (self)
        {
            // Nobody may change their own role or rights from here; another manager or the owner
            // has to do it.
            if (m.Role != u.Role || m.CustomPermissions != u.CustomPermissions
                || (m.CustomPermissions && m.Permissions.Aggregate(Permission.None, (a, p) => a | p) != u.Permissions))
                throw new AppException("You cannot change your own role or permissions. Ask another manager or the owner.");
        }

        if (!string.IsNullOrWhiteSpace(m.NewPassword))
        {
            if (u.Role == UserRole.Owner && !self)
                throw new AppException("Only the owner can change the owner's password.");
            if (m.NewPassword.Length < 8) throw new AppException("Password must be at least 8 characters.");
            u.PasswordHash = hasher.Hash(m.NewPassword);
        }

        await db.SaveChangesAsync(ct);
        await audit.LogAsync("User.Update", "AppUser", u.Id,
            $"Updated {u.FullName}: role {u.Role}, {(u.CustomPermissions ? "custom permissions" : "role-default permissions")}"
            + (string.IsNullOrWhiteSpace(m.NewPassword) ? "" : ", password changed") + ".", ct);
    }

    /// <param name="branchId">The branch the person belongs to. Null means all branches.</param>
    public async Task CreateAsync(string fullName, string email, UserRole role, Guid? branchId,
        string? password, string? pin, CancellationToken ct = default)
    {
        await license.RequireHeadroomAsync(LimitKind.Users, 1, ct);
        email = Guard.Required(email, "Email").ToLowerInvariant();
        if (await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Email == email, ct))
            throw new AppException("That email is already in use.");
        if (role == UserRole.Owner) throw new AppException("There can only be one owner.");
        if (!string.IsNullOrEmpty(pin) && (pin.Length is < 4 or > 8 || !pin.All(char.IsDigit)))
            throw new AppException("PIN must be 4-8 digits.");
        // A user with neither credential would exist but be unable to sign in anywhere.
        if (string.IsNullOrEmpty(pin) && string.IsNullOrEmpty(password))
            throw new AppException("Give the user a password (back office) or a PIN (till), or both.");
        if (!string.IsNullOrEmpty(password) && password.Length < 8)
            throw new AppException("Password must be at least 8 characters.");

        var u = new AppUser
        {
            TenantId = ctx.TenantId,
            FullName = Guard.Required(fullName, "Name"),
            Email = email,
            Role = role,
            BranchId = branchId,
            PasswordHash = string.IsNullOrEmpty(password) ? null : hasher.Hash(password),
            PinHash = string.IsNullOrEmpty(pin) ? null : hasher.Hash(pin),
        };
        db.Users.Add(u);
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("User.Create", "AppUser", u.Id,
            $"Created {u.FullName} ({email}) as {role}{(string.IsNullOrEmpty(password) ? "" : ", with a back-office password")}{(string.IsNullOrEmpty(pin) ? "" : ", with a till PIN")}.", ct);
    }

    /// <summary>Set or change a user's till PIN (owner action for their staff).</summary>
    public async Task SetPinAsync(Guid userId, string pin, CancellationToken ct = default)
    {
        if (pin.Length is < 4 or > 8 || !pin.All(char.IsDigit))
            throw new AppException("PIN must be 4-8 digits.");
        var u = await db.Users.FirstOrDefaultAsync(x => x.Id == userId, ct) ?? throw new NotFoundException("User");
        u.PinHash = hasher.Hash(pin);
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("User.SetPin", "AppUser", u.Id, $"Till PIN changed for {u.FullName}.", ct);
    }

    /// <summary>Disable or re-enable an account. The owner cannot be disabled (there must always be
    /// someone who can sign in and manage the branches), and the license re-check spots a
    /// reactivation that would push the tenant past its user limit.</summary>
    public async Task SetActiveAsync(Guid userId, bool active, CancellationToken ct = default)
    {
        var u = await db.Users.FirstOrDefaultAsync(x => x.Id == userId, ct) ?? throw new NotFoundException("User");
        if (u.Role == UserRole.Owner && !active) throw new AppException("The owner cannot be deactivated.");
        if (active && !u.IsActive) await license.RequireHeadroomAsync(LimitKind.Users, 1, ct);
        u.IsActive = active;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync(active ? "User.Activate" : "User.Deactivate", "AppUser", u.Id,
            $"{u.FullName} {(active ? "re-enabled" : "disabled")}.", ct);
    }
}
