namespace TelsaTia.Application.Admin;

/// <summary>
/// Live admin-wide snapshot for the ops dashboard.
/// </summary>
/// <param name="AtUtc">UTC moment the snapshot was captured.</param>
/// <param name="Branches">Every scoped branch with its current live status.</param>
/// <param name="OnlineTills">Count of tills that are currently online.</param>
/// <param name="TotalTills">Every till the admin is allowed to see.</param>
/// <param name="PendingTotal">Total of pending items across scope.</param>
/// <param name="RejectedTotal">Total of rejected items across scope.</param>
public sealed record FleetStatus(
    DateTime AtUtc,
    IReadOnlyList<BranchPin> Branches,
    int OnlineTills,
    int TotalTills,
    int PendingTotal,
    int RejectedTotal);
