using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

/// <summary>A person who signs in: by email and password in the back office, by PIN at a till.</summary>
public class AppUser : SyncEntity
{
    public string Email { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? PasswordHash { get; set; }
    public string? PinHash { get; set; }
    public UserRole Role { get; set; }
    /// <summary>The branch the user belongs to; null means all branches.</summary>
    public Guid? BranchId { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>When true, <see cref="Permissions"/> is the exact set; otherwise the role's defaults apply.</summary>
    public bool CustomPermissions { get; set; }
    public Permission Permissions { get; set; }

    /// <summary>What the user may do now: the custom set, or the defaults of the role.</summary>
    public Permission EffectivePermissions => CustomPermissions ? Permissions : PermissionCatalog.ForRole(Role);
    /// <summary>Whether every bit of <paramref name="p"/> is among the effective permissions.</summary>
    public bool Can(Permission p) => (EffectivePermissions & p) == p;
}
