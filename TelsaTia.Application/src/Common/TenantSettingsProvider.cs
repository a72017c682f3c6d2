/*
 * Loads the current tenant's row once and resolves its effective feature flags through the licence
 * service, caching both on the instance. FeaturesAsync depends on GetAsync for the tenant's stored
 * flags, and HasAsync depends on FeaturesAsync.
 */
namespace TelsaTia.Application.Common;

using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

/// <summary>Shared read access to the current tenant row and its effective feature flags.</summary>
public sealed class TenantSettingsProvider
{
    private readonly IAppDbContext db;
    private readonly ICurrentContext ctx;
    private readonly LicenseService license;

    public TenantSettingsProvider(IAppDbContext db, ICurrentContext ctx, LicenseService license)
    {
        this.db = db;
        this.ctx = ctx;
        this.license = license;
    }

    /// <summary>
    /// Set only after a successful load; when no row matches, NotFoundException is thrown and the
    /// next call queries again.
    /// </summary>
    private Tenant? _tenant;
    private FeatureFlags? _effective;    // feature flags as resolved by the licence service

    /// <summary>The tenant row - loaded once and cached for the lifetime of this instance.</summary>
    public async Task<Tenant> GetAsync(CancellationToken ct = default)
        => _tenant ??= await db.Tenants.AsNoTracking().FirstOrDefaultAsync(t => t.Id == ctx.TenantId, ct)
           ?? throw new NotFoundException("Tenant");

    /// <summary>
    /// The tenant's own stored flags are passed in, and the licence service's answer is cached for
    /// later calls.
    /// </summary>
    public async Task<FeatureFlags> FeaturesAsync(CancellationToken ct = default)
        => _effective ??= await license.EffectiveFeaturesAsync((await GetAsync(ct)).Features, ct);

    /// <summary>
    /// True only when every bit of flag is set, so a combined flag needs all of its parts.
    /// </summary>
    public async Task<bool> HasAsync(FeatureFlags flag, CancellationToken ct = default)
        => (await FeaturesAsync(ct) & flag) == flag;
}
