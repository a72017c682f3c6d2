/*
 * Maps a recorded sale onto a JSON document for a tax-authority provider, lists every check it
 * failed alongside that document, and fingerprints the exact serialized text with SHA-256.
 * ParseTaxMap supplies the rate-to-code dictionary that Build consults once per line and again for
 * the per-rate breakdown. The gateway interface covers submit, find, token refresh and a check
 * that defaults to accepted; the unconfigured gateway answers submit and find with a transient
 * outcome. The breaker counts failures under a lock, opens for a fixed cooldown once the count
 * reaches the threshold, and only Success resets the count.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using TelsaTia.Contracts;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Fiscal;

/// <summary>
/// Electronic fiscalisation.
///
/// A provider (Panama's DGI factura electrónica is the draft
/// implementation) only builds a payload and reports back; THIS maps a bill onto
/// it, and that mapping is the load-bearing part:
///
///   - the bill is built fresh from the record, not from the payload a cashier
///     typed into an admin endpoint;
///   - a return is submitted AS a credit-note bill, and a bill already fiscalised is
///     never re-sent as a new invoice.
///
/// Submitted at the END of the day (fiscalisation is end-of-day), only when the
/// site has `Posting` on and a provider selected. Recorded once per sale.
/// </summary>
public interface IFiscalGateway
{
    bool IsConfigured { get; }
    Task<GatewayResult> SubmitAsync(string invoiceNo, string payloadJson, CancellationToken ct);

    /// <summary>Ask the provider, by the invoice number it knows us by, what happened to one we submitted but never got a clean answer for. A timeout means the submit may have landed, so resubmitting could double-bill; this is the question it answers instead. Only a real reply from the provider counts as an answer — anything we did not get one for comes back transient-unreachable, to be asked again.</summary>
    Task<GatewayResult> FindAsync(string invoiceNo, CancellationToken ct);
    Task<bool> RefreshTokenAsync(CancellationToken ct);

    /// <summary>Ask the provider about an outcome it delivers separately, by the external id it gave us. A provider without such a step needs no override: the default answers accepted.</summary>
    Task<GatewayResult> CheckAsync(string externalId, CancellationToken ct)
        => Task.FromResult(new GatewayResult(GatewayOutcome.Accepted));
}

/// <summary>
/// What the gateway hands back. Deliberately small: each provider parses its
/// own wire format, so the rest of the system only ever sees an outcome.
/// </summary>
public sealed record GatewayResult(
    GatewayOutcome Outcome,
    string? Message = null,
    string? FiscalNumber = null,
    string? ValidationUrl = null,
    string? ExternalId = null,
    string? SubmissionId = null,
    bool AwaitingValidation = false);

/// <summary>
/// The stand-in until a site holds real credentials. Nothing country-specific
/// lives here — a jurisdiction's provider does the asking (DGI), and its
/// token never leaves the server. Every question it is asked comes back as a
/// transient answer, so a sale is left pending rather than recorded failed.
/// </summary>
public sealed class UnconfiguredFiscalGateway : IFiscalGateway
{
    /// <summary>
    /// Always false, whatever is asked of this gateway.
    /// </summary>
    public bool IsConfigured => false;

    // Reported as a transient failure, not refused: the tax authority was never
    // asked, so nothing here can be a finding about the authority.
    public Task<GatewayResult> SubmitAsync(string invoiceNo, string payloadJson, CancellationToken ct) =>
        Task.FromResult(new GatewayResult(GatewayOutcome.Transient, "The connection to the tax authority is not set up."));

    /// <summary>
    /// Same transient answer as a submit, so a sale being looked up stays unresolved and can be
    /// asked about again.
    /// </summary>
    public Task<GatewayResult> FindAsync(string invoiceNo, CancellationToken ct) =>
        Task.FromResult(new GatewayResult(GatewayOutcome.Transient, "The connection to the tax authority is not set up."));

    /// <summary>
    /// There is no token here to renew, so a refresh always reports failure.
    /// </summary>
    public Task<bool> RefreshTokenAsync(CancellationToken ct) => Task.FromResult(false);
}

/// <summary>
/// A circuit breaker for the gateway: after <see cref="Threshold"/> straight
/// transient failures it stops trying for a cooldown, so a flapping tax
/// authority cannot turn every sale into a slow, doomed round trip.
/// </summary>
public sealed class FiscalBreaker
{
    /// <summary>
    /// With these values, five failures in a row at 10:00 keep IsOpen true until 10:05.
    /// </summary>
    public const int Threshold = 5;
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards the count and the deadline together, so a concurrent Success cannot interleave with a
    /// Failure halfway through.
    /// </summary>
    private readonly object _lock = new();
    private int _failures;
    /// <summary>
    /// Starts at DateTime.MinValue, so a new breaker reports closed for any real time.
    /// </summary>
    private DateTime _openUntil;

    public bool IsOpen(DateTime nowUtc)
    {
        // A strict comparison: at exactly the deadline the breaker already counts as closed.
        lock (_lock) return _openUntil > nowUtc;
    }

    public void Success()
    {
        // Closes the breaker at once, even in the middle of a cooldown.
        lock (_lock) { _failures = 0; _openUntil = default; }
    }

    public void Failure(DateTime nowUtc)
    {
        lock (_lock)
        {
            // The count is not cleared when the cooldown ends, so after five failures a sixth one
            // reopens it for a full cooldown, and any failure recorded while open pushes the
            // deadline forward.
            if (++_failures >= Threshold) _openUntil = nowUtc + Cooldown;
        }
    }
}

/// <summary>
/// Turns a completed sale into a payload for a provider's API, from the record
/// and only from the record.
/// </summary>
public static class FiscalMapper
{
    /// <summary>
    /// Bumped whenever the WIRE SHAPE changes, so which one produced a stored
    /// payload is evident rather than inferred, and a payload built against the
    /// old shape is never mistaken for one built against the new.
    /// </summary>
    public const string SchemaVersion = "telsatia-draft-1";

    /// <summary>
    /// Parses a tax-code map written one <c>rate=code</c> per line. Blank lines
    /// and anything that is not that shape are skipped rather than failing the
    /// sale — the caller decides what a missing rate costs.
    /// </summary>
    public static Dictionary<decimal, string> ParseTaxMap(string? text)
    {
        // Later lines with the same rate overwrite earlier ones, and null text yields an empty
        // map.
        var map = new Dictionary<decimal, string>();
        // TrimEntries also strips the carriage return of a Windows line ending, and a line holding
        // only spaces is then dropped as empty.
        foreach (var line in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = line.IndexOf('=');
            // Skips lines with no '=', lines starting with '=' ("=A") and lines with nothing after
            // it ("7="); a code may itself contain '=' because only the first one splits.
            if (i <= 0 || i == line.Length - 1) continue;
            // Decimal keys compare by value, so "7.00=A" matches a line whose rate is 7.
            if (decimal.TryParse(line[..i].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate))
                map[rate] = line[(i + 1)..].Trim();
        }
        return map;
    }

    /// <summary>
    /// Builds the payload, and says — as a list — why it could not have been
    /// built properly. A sale with a problem is still STORED (nothing is
    /// reversed): the operator must be able to see exactly what did not
    /// reconcile, and fix the catalogue rather than lose the transaction.
    /// </summary>
    public static Built Build(Sale sale, string tin, string siteId, string terminalCode, Dictionary<decimal, string> taxMap)
    {
        // Problems are collected rather than thrown, so a payload and hash are produced for every
        // sale.
        var problems = new List<string>();
        if (sale.Lines.Count == 0) problems.Add("The sale has no lines.");
        if (string.IsNullOrWhiteSpace(tin)) problems.Add("Taxpayer TIN is not set.");

        // A return is submitted as a negative of the same bill.
        var sign = sale.Kind == SaleKind.Return ? -1 : 1;

        var lines = new List<object>();
        // Sorted by rate so the breakdown, and with it the JSON and its hash, comes out in the
        // same order for the same sale.
        var byRate = new SortedDictionary<decimal, (decimal Base, decimal Tax)>();
        foreach (var l in sale.Lines.OrderBy(x => x.LineNo))
        {
            // Treats the line total as tax-inclusive: a total of 10.70 with 0.70 tax gives a
            // taxable base of 10.00.
            var baseAmount = l.LineTotal - l.TaxAmount;
            if (!taxMap.TryGetValue(l.TaxRate, out var code))
            {
                // A line with an unmapped rate still goes into the payload, with its tax code left
                // null.
                code = null;
                var message = $"Tax rate {l.TaxRate:0.##}% has no code in the tax map.";
                // Checked before adding, so a rate missing on many lines is reported once; "0.##"
                // prints 7.00 as "7".
                if (!problems.Contains(message)) problems.Add(message);
            }
            // Accumulates per rate: two 7% lines with bases 10.00 and 5.00 and tax 0.70 and 0.35
            // end as (15.00, 1.05).
            var acc = byRate.TryGetValue(l.TaxRate, out var prev) ? prev : (0m, 0m);
            byRate[l.TaxRate] = (acc.Item1 + baseAmount, acc.Item2 + l.TaxAmount);

            // The discount written here is the line's own discount plus its share of the bill
            // discount.
            lines.Add(new
            {
                lineNo = l.LineNo,
                description = l.Description,
                quantity = l.Quantity,
                unitPrice = l.UnitPrice,
                discount = l.DiscountAmount + l.BillDiscount,
                taxRate = l.TaxRate,
                taxCode = code,
                taxable = baseAmount,
                tax = l.TaxAmount,
                total = l.LineTotal,
            });
        }

        // Summed over all lines regardless of order.
        var lineSum = sale.Lines.Sum(l => l.LineTotal);
        var taxSum = sale.Lines.Sum(l => l.TaxAmount);
        // The tolerance is inclusive: lines of 10.00 against a total of 10.01 pass, against 10.02
        // they are flagged.
        if (Math.Abs(lineSum - sale.GrandTotal) > 0.01m)
            problems.Add($"Lines add up to {lineSum:N2} but the bill total is {sale.GrandTotal:N2}.");
        if (Math.Abs(taxSum - sale.TaxTotal) > 0.01m)
            problems.Add($"Line tax adds up to {taxSum:N2} but the bill tax is {sale.TaxTotal:N2}.");

        if (sale.Kind == SaleKind.Return && sale.ReturnOfSaleId is null)
            problems.Add("A credit note must point at the original invoice.");

        // Line and total amounts are written as stored on the sale; the return sign appears only
        // under totals.
        var payload = new
        {
            schema = SchemaVersion,
            kind = sale.Kind == SaleKind.Return ? "creditNote" : "invoice",
            invoiceNumber = sale.DocumentNo,
            // Set only on a credit note: it says WHICH bill this reverses, on the
            // record that reverses it.
            originalSaleId = sale.ReturnOfSaleId,
            issuedAtUtc = sale.OccurredAtUtc,
            taxpayer = new { tin, siteId, terminal = terminalCode },
            buyer = new { name = sale.CustomerName },
            lines,
            taxBreakDown = byRate.Select(kv => new
            {
                rate = kv.Key,
                code = taxMap.GetValueOrDefault(kv.Key),
                taxable = kv.Value.Item1,
                tax = kv.Value.Item2,
            }),
            totals = new
            {
                gross = sale.SubTotal,
                discount = sale.DiscountTotal,
                tax = sale.TaxTotal,
                total = sale.GrandTotal,
                // A credit note reverses, and the sign says so.
                sign,
            },
            payments = sale.Payments.Select(p => new { method = p.Method.ToString(), amount = p.Amount }),
        };

        // The hash covers this exact string, so changing the serializer options or any property
        // order changes the hash of an unchanged sale.
        var json = System.Text.Json.JsonSerializer.Serialize(payload, JsonDefaults.Options);
        // Convert.ToHexString gives 64 uppercase hex characters for the 32-byte digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        // Total and tax come from the bill header, not the line sums, even when the two disagree.
        return new Built(json, hash, sale.GrandTotal, sale.TaxTotal, problems);
    }

    /// <summary>
    /// An empty Problems list means every check in Build passed.
    /// </summary>
    public sealed record Built(string Json, string Hash, decimal Total, decimal Tax, List<string> Problems);
}

/// <summary>
/// A provider the catalogue OFFERS — without implying it is built.
/// </summary>
public sealed record FiscalProviderInfo(
    string Code,
    string Name,
    string Country,
    string FeatureName,
    FeatureFlags Flag,
    bool Beta,
    string Summary);
