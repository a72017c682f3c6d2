/*
 * Defines the tenant sign-up request: company, industry pack, owner login, first branch, and
 * optional package, currency and tax number.
 */
namespace TelsaTia.Application.Admin;

using TelsaTia.Domain.Features;

public sealed record RegisterTenantRequest(
    string CompanyName,
    IndustryPack Pack,
    string OwnerName,
    string Email,
    string Password,
    string BranchName,
    string? PackageCode = null,
    string? CurrencyCode = null,
    string? TaxNo = null);
