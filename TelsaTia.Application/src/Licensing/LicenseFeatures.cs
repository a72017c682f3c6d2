/*
 * Narrows a tenant's feature flags by a licence. Only bits inside Managed are subject to the
 * licence, and every other bit passes through from the tenant unchanged.
 */
using TelsaTia.Domain.Features;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// Connects a licence's feature mask to a tenant's features.
/// </summary>
public static class LicenseFeatures
{
    /// <summary>Unlicensed or dormant: assume the full product.</summary>
    public const FeatureFlags Everything = unchecked((FeatureFlags)(-1L));

    /// <summary>
    /// The features TelsaTia sells, and so a licence may grant.  A feature
    /// outside this mask is not restricted by the licence.
    /// </summary>
    public const FeatureFlags Managed = (FeatureFlags)117843560483L;

    public static FeatureFlags Effective(FeatureFlags tenant, FeatureFlags licensed)
    {
        // For example, if Managed covers bits A and B, the licence grants A and the tenant has A,
        // B and C, the result is A and C. Passing Everything returns the tenant unchanged.
        return tenant & (licensed | ~Managed);
    }
}
