using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

/// <summary>
/// A till of a branch. A desktop till must be activated with a one-time code, stored only as a
/// hash until it is redeemed; a browser till belongs to one user and is active from the start.
/// </summary>
public class Terminal : SyncEntity
{
    public Guid BranchId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public TerminalKind Kind { get; set; }
    /// <summary>The user of a browser till; null for other kinds.</summary>
    public Guid? UserId { get; set; }
    public bool IsActive { get; set; } = true;

    public string? ActivationCodeHash { get; set; }
    public DateTime? ActivationExpiresAtUtc { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }

    public DateTime? LastSeenAtUtc { get; set; }
    public DateTime? LastPushAtUtc { get; set; }
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }

    /// <summary>Sync state the till reported with its last push.</summary>
    public int PendingMessages { get; set; }
    public int RejectedMessages { get; set; }
    public long SyncCursor { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? LastSyncErrorAtUtc { get; set; }
}
