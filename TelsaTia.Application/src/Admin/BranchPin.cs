
namespace TelsaTia.Application.Admin;

/// <summary>
/// One live branch for the map.
/// </summary>
public sealed record BranchPin(
    Guid                 BranchId,
    string               Code,
    string               Name,
    double?              Lat,
    double?              Lng,
    BranchLiveState      State,
    int                  TillsOnline,
    int                  TillsTotal,
    int                  Pending,
    int                  Rejected,
    DateTime?            LastSeenUtc,
    decimal              TodayNet,
    int                  TodayTransactions);
