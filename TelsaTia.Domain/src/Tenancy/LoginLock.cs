using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

/// <summary>Failed sign-in attempts for one key (an email or a user's PIN), and the lock they caused.</summary>
public class LoginLock : TenantEntity
{
    public string Key { get; set; } = "";
    public int Failures { get; set; }
    public DateTime LastFailureUtc { get; set; }
    /// <summary>DateTime.MinValue when not locked.</summary>
    public DateTime LockedUntilUtc { get; set; }
}
