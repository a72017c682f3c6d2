/*
 * Contracts for plugging in an e-invoicing provider: the outcome of one gateway submission, the
 * provider that builds payloads, checks settings and opens a gateway, and a protector for stored
 * provider secrets.
 */
using TelsaTia.Domain.Fiscal;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Fiscal;

/// <summary>
/// What the gateway did with one submission, read ONLY from a response the provider factually
/// returned. Anything that cannot say whether the e-invoice exists is <see cref="Uncertain"/> —
/// a connection dropped mid-response is an unknown, never a refusal.
/// </summary>
public enum GatewayOutcome { Accepted, Rejected, Unauthorized, Transient, Uncertain }

/// <summary>One e-invoicing provider: builds its payload, checks its settings and opens its gateway.</summary>
public interface IFiscalProvider
{
    FiscalProviderInfo Info { get; }
    string SchemaVersion { get; }
    FiscalMapper.Built Build(Sale sale, FiscalBuildInput input);
    IReadOnlyList<string> CheckSettings(string tin, string configJson, bool hasSecret);
    IFiscalGateway CreateGateway(FiscalGatewayConfig config);
    /// <summary>
    /// Paired with AttachOriginal, which takes a payload JSON and the original document's external
    /// id and returns payload JSON.
    /// </summary>
    bool NeedsOriginalReference { get; }
    string AttachOriginal(string payloadJson, string originalExternalId);
}

/// <summary>Protects a provider secret for storage and reads it back.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Protect and Unprotect form a pair: the text Protect returns is what Unprotect turns back
    /// into the plain secret.
    /// </summary>
    string Protect(string plain);
    string Unprotect(string protectedText);
}
