/*
 * Describes the Malaysian LHDN e-invoice provider to the fiscal layer and reports which of its
 * settings are still missing. Payload building and attaching the original document's reference are
 * handed to MyInvoisMapper unchanged. Gateways are created on demand, each given this provider's
 * HttpClient and the caller's config. CheckSettings needs no network call, only the TIN, the
 * parsed config JSON and whether a secret exists.
 */
namespace TelsaTia.Application.Fiscal.MyInvois;

using System.Net.Http;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;

/// <summary>Malaysia LHDN MyInvois e-Invoice (UBL 2.1 JSON).</summary>
public sealed class MyInvoisProvider : IFiscalProvider
{
    public const string Code = "MYINVOIS";
    /// <summary>
    /// Used by every instance built without a handler, so those providers and their gateways share
    /// one client with a 30-second timeout.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(30) };

    public MyInvoisProvider(HttpMessageHandler? handler = null)
    {
        // A supplied handler gets its own client, with the same 30-second timeout as the shared
        // one.
        _http = handler is null ? Shared : new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        Info = new FiscalProviderInfo(Code, "Malaysia - LHDN MyInvois", "Malaysia",
            "E-invoicing - Malaysia MyInvois (beta)", FeatureFlags.FiscalMyInvois, true,
            "Malaysia's e-Invoice system run by LHDN (Inland Revenue Board). "
            + "Needs a Client ID and Client secret from the MyInvois portal (Sandbox first).");
    }

    private readonly HttpClient _http;
    public FiscalProviderInfo Info { get; }
    public string SchemaVersion => "myinvois-ubl21-json-1.0";
    public bool NeedsOriginalReference => true;

    public FiscalMapper.Built Build(Sale sale, FiscalBuildInput input) => MyInvoisMapper.Build(sale, input);
    public string? AttachOriginal(string payloadJson, string? originalExternalId)
        => MyInvoisMapper.AttachOriginal(payloadJson, originalExternalId);
    public IFiscalGateway CreateGateway(FiscalGatewayConfig config) => new MyInvoisGateway(_http, config);

    /// <summary>
    /// Returns one readable phrase per missing item; an empty list means ready. The secret arrives
    /// only as a flag. The four address parts count as one item, so a blank city alone adds just
    /// the address phrase. Example: a blank TIN plus hasSecret false gives "the taxpayer TIN" and
    /// "the Client secret", followed by any config gaps.
    /// </summary>
    public IReadOnlyList<string> CheckSettings(string? tin, string? configJson, bool hasSecret)
    {
        var c = MyInvoisConfig.Parse(configJson);
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(tin)) missing.Add("the taxpayer TIN");
        if (string.IsNullOrWhiteSpace(c.ClientId)) missing.Add("the Client ID");
        if (!hasSecret) missing.Add("the Client secret");
        if (string.IsNullOrWhiteSpace(c.Brn)) missing.Add("the business registration number (BRN)");
        if (string.IsNullOrWhiteSpace(c.Msic)) missing.Add("the MSIC activity code");
        if (string.IsNullOrWhiteSpace(c.AddressLine1) || string.IsNullOrWhiteSpace(c.PostalCode)
            || string.IsNullOrWhiteSpace(c.City) || string.IsNullOrWhiteSpace(c.StateCode))
            missing.Add("the business address (line 1, postal code, city, state)");
        if (string.IsNullOrWhiteSpace(c.Phone)) missing.Add("the business phone number");
        return missing;
    }
}
