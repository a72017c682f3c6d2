using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Licensing;

/// <summary>A member of the platform operator's staff, who signs in to the platform console.</summary>
public class PlatformUser : TenantEntity
{
    public string Email { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
}
