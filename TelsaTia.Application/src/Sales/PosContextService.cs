/*
 * Builds the one context object a POS screen loads at start from tenant settings, the selected
 * branch and terminal (read without change tracking), the tenant's enabled feature names, the open
 * shift and the caller's permission names. A missing branch selection, branch or terminal stops
 * the call with an exception.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>
/// The web POS's first call: everything the screen needs to configure itself —
/// the branch's terminal, its industry pack + active feature flags, the signed-in user, the open shift,
/// and whether to prefer the local hardware bridge over the browser.
/// </summary>
public sealed class PosContextService(
    IAppDbContext db,
    ICurrentContext ctx,
    TenantSettingsProvider settings,
    ShiftService shifts,
    PosHostOptions host,
    PermissionService perms)
{
    public async Task<PosContextDto> GetAsync(CancellationToken ct = default)
    {
        var tenant = await settings.GetAsync(ct);
        // The branch must come from the request context; without one the call fails with status
        // 400.
        var branchId = ctx.BranchId ?? throw new AppException("No branch selected.", 400);
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == branchId, ct)
            ?? throw new NotFoundException("Branch");
        var terminal = await db.Terminals.AsNoTracking().FirstOrDefaultAsync(t => t.Id == ctx.TerminalId, ct)
            ?? throw new NotFoundException("Terminal");
        // Each enum value other than None that the tenant has becomes its name string, so two
        // enabled flags give a two-item list.
        var enabledFeatures = Enum.GetValues<FeatureFlags>().Where(f => f != FeatureFlags.None && tenant.Has(f)).Select(f => f.ToString()).ToList();
        // A caller with no user id or name gets Guid.Empty and an empty string instead of null;
        // the shift and permission lookups run one after the other as the arguments are evaluated.
        return new PosContextDto(
            tenant.Id, tenant.Name, branch.Id, branch.Name, terminal.Code,
            ctx.UserId ?? Guid.Empty, ctx.UserName ?? "",
            tenant.Pack, enabledFeatures, tenant.CurrencyCode, tenant.PricesIncludeTax,
            await shifts.GetOpenAsync(ct),
            IsAgent: host.IsCloud == false,
            HardwareBaseUrl: host.IsCloud ? host.HardwareBridgeUrl : "",
            await perms.NamesAsync(ct));
    }
}
