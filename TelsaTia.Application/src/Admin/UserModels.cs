/*
 * Defines the read-only row shown in the staff list and the mutable form model posted back when a
 * user is created or edited.
 */
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Admin;

/// <summary>
/// CustomPermissions and PermissionCount default to false and 0, so callers can leave them out.
/// </summary>
public sealed record UserRow(Guid Id, string FullName, string Email, UserRole Role,
    string? BranchName, bool HasPin, bool IsActive,
    bool CustomPermissions = false, int PermissionCount = 0);

/// <summary>What the admin sends back from the user form.</summary>
public sealed class UserEdit
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public UserRole Role { get; set; }
    public Guid? BranchId { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// false: take the role's defaults. true: exactly the set in
    /// <see cref="Permissions"/>, including an empty one.
    /// </summary>
    public bool CustomPermissions { get; set; }
    /// <summary>
    /// Starts as an empty, non-null list, so form binding never needs a null check.
    /// </summary>
    public List<Permission> Permissions { get; set; } = [];

    /// <summary>Empty for an existing user means "leave it alone".</summary>
    public string? NewPassword { get; set; }

    /// <summary>
    /// Computed from Role on each read and never stored, so changing Role changes it at once.
    /// </summary>
    public bool IsOwner => Role == UserRole.Owner;
}
