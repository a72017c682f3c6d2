/*
 * Keeps the next number to issue for each Scope within a tenant. NextValue starts at 1 for a new
 * scope.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// Gap-free per-tenant counter for invoice numbers (required for VAT audit).
/// Incremented only inside the issuing transaction.
/// </summary>
public class DocumentSequence : TenantEntity
{
    public string Scope { get; set; } = "";
    public long NextValue { get; set; } = 1;
}
