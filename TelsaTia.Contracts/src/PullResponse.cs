namespace TelsaTia.Contracts;

/// <summary>
/// What a branch's device gets back when it asks "what's new since cursor N?".
///
/// Why a single endpoint that returns BOTH the tenant header AND the change feed:
/// • One round-trip per sync, and the two are always consistent with each other — there's
///   no window where the device sees a N+1 product priced by a tenant config that hasn't
///   caught up yet.
/// • The tenant header is small (~300-800 bytes JSON), so inlining it is cheap.
///
/// Why optional: a device that's already synced to the latest cursor will get back the
/// same `TenantSettings` it already has plus an empty `Changes` array — that's exactly
/// how the device confirms "no change" and doesn't re-apply snapshots.
/// </summary>
public sealed record PullResponse(
    long NextCursor,
    bool HasMore,
    TenantSettingsDto Tenant,
    IReadOnlyList<ChangeRecord> Changes,
    DateTime ServerTimeUtc);
