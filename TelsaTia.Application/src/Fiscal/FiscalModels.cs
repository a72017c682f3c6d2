/*
 * Defines the buyer, slip-building and gateway-settings records, plus a registry wrapper that
 * turns a country code into a gateway. Codes are trimmed and upper-cased, and a null or blank code
 * falls back to MRA. MRA has a hand-built info entry, but Find returns null for it, so only
 * InfoFor and Infos expose its metadata. Infos lists MRA first, then each registered provider's
 * info in injection order.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Fiscal;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Fiscal;

/// <summary>Buyer details printed on a fiscal slip.</summary>
public sealed record FiscalCustomer(
    string? Name, string? TaxNo, string? Address, string? Email, string? Phone);

/// <summary>Everything a gateway needs to build a slip's XML body.</summary>
public sealed record FiscalBuildInput(
    string Tin,
    string SiteId,
    string TerminalCode,
    Dictionary<decimal, string> TaxMap,
    FiscalCustomer Customer,
    string? OriginalDocumentNo,
    string? ConfigJson,
    string Environment,
    string? BusinessName,
    string? CurrencyCode);

/// <summary>Per-site gateway settings plus the secret key.</summary>
public sealed record FiscalGatewayConfig(
    string Environment, string Tin, string? ConfigJson, string? Secret);

/// <summary>Resolves a country's gateway from the registry.</summary>
public sealed class FiscalProviders(IEnumerable<IFiscalProvider> all)
{
    /// <summary>
    /// Default code used when the input is null or blank.
    /// </summary>
    public const string MraCode = "MRA";
    /// <summary>
    /// Copies the injected sequence once, so later lookups don't enumerate it again.
    /// </summary>
    private readonly List<IFiscalProvider> _all = [.. all];

    /// <summary>Hand-built entry for the Malawi authority; it has no gateway implementation
    /// behind it.</summary>
    public static readonly FiscalProviderInfo Mra = new(
        Code: MraCode,
        Name: "Malawi - MRA EIS",
        Country: "Malawi",
        FeatureName: "E-invoicing (tax authority)",
        Flag: FeatureFlags.FiscalProvider_MR_MRA,
        Beta: false,
        Summary: "Malawi Revenue Authority Electronic Invoicing System. The connection is not " +
              "finished yet, so use Shadow mode.");

    /// <summary>Configuration Hub / per-site screens: every country, not just ones with a live gateway.</summary>
    public IReadOnlyList<FiscalProviderInfo> Infos =>
        [.. new[] { Mra }, .. _all.Select(p => p.Info)];

    /// <summary>
    /// For example, " abc " becomes "ABC", while null, "" or "  " becomes "MRA".
    /// </summary>
    public static string Normalize(string? code) => string.IsNullOrWhiteSpace(code) ? MraCode : code.Trim().ToUpperInvariant();

    /// <summary>True only for the MRA pseudo-provider, which has no live gateway implementation
    /// behind it.</summary>
    public static bool IsMra(string? code) => Normalize(code) == MraCode;

    /// <summary>
    /// MRA returns null before any search; otherwise the first provider whose Info.Code equals the
    /// normalized code, compared with ordinal string equality, wins.
    /// </summary>
    public IFiscalProvider? Find(string? code) =>
        IsMra(code) ? null : _all.FirstOrDefault(p => p.Info.Code == Normalize(code));

    /// <summary>Registry metadata for ANY known code (including the MRA stub), else null.</summary>
    public FiscalProviderInfo? InfoFor(string? code)
    {
        // Needs its own MRA branch because Find never returns a provider for it; unknown codes
        // yield null.
        return IsMra(code) ? Mra : Find(code)?.Info;
    }
}
