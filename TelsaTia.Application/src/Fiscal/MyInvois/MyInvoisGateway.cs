/*
 * Talks to the MyInvois HTTP API for one business: it signs in with client credentials, submits an
 * invoice as a base64 document with its SHA-256 hash, reads a document's details, and searches
 * recently sent documents by invoice number. Submit, check and find each first get a token from
 * TokenAsync. TokenAsync reuses an entry from a process-wide cache keyed by environment, client
 * and, in intermediary mode, the TIN. Each request is then built by Req, which adds the bearer
 * token and the onbehalfof header. The static Read methods map an HTTP status and JSON body to a
 * GatewayResult using only their arguments. ErrorText, StepErrors and Walk reduce error bodies to
 * short coded lines.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelsaTia.Application.Fiscal.MyInvois;

public sealed class MyInvoisGateway : IFiscalGateway
{
    private readonly HttpClient _http;
    private readonly FiscalGatewayConfig _cfg;
    /// <summary>
    /// Parsed once in the constructor. A blank or unreadable ConfigJson leaves ClientId null, so
    /// IsConfigured is false.
    /// </summary>
    private readonly MyInvoisConfig _c;
    public MyInvoisGateway(HttpClient http, FiscalGatewayConfig cfg)
    { _http = http; _cfg = cfg; _c = MyInvoisConfig.Parse(_cfg.ConfigJson); }

    /// <summary>
    /// Only SubmitAsync checks this. CheckAsync and FindAsync go straight to sign-in, where a null
    /// client id or secret is sent as an empty string and the refusal comes back as the reason.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_c.ClientId)
        && !string.IsNullOrWhiteSpace(_cfg.Secret) && !string.IsNullOrWhiteSpace(_cfg.Tin);

    /// <summary>
    /// Any Environment value other than Production, with case ignored and including null, selects
    /// the preprod hosts for both the API and the portal; a configured ApiUrl replaces the API host.
    /// </summary>
    private bool Prod => string.Equals(_cfg.Environment, "Production", StringComparison.OrdinalIgnoreCase);
    public string ApiBase => !string.IsNullOrWhiteSpace(_c.ApiUrl) ? _c.ApiUrl.TrimEnd('/')
        : Prod ? "https://api.myinvois.hasil.gov.my" : "https://preprod-api.myinvois.hasil.gov.my";
    public string PortalBase => Prod ? "https://myinvois.hasil.gov.my" : "https://preprod.myinvois.hasil.gov.my";

    /// <summary>static, so the token is shared across instances. Keyed by environment, client and,
    /// for an intermediary, the TIN it acts for.</summary>
    private string TokenKey => $"{ApiBase}|{_c.ClientId}|{(_c.Intermediary ? _cfg.Tin : "")}";
    /// <summary>
    /// Static, so every gateway in the process shares it. With a non-intermediary client abc on
    /// preprod, the key ends in "|abc|" whatever the TIN. In intermediary mode the TIN is appended,
    /// so each taxpayer gets its own token.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Token, DateTime ExpiresUtc)> Tokens = new();

    /// <summary>where the buyer reads the invoice: portal/{uuid}/share/{longId}</summary>
    public static string ValidationUrl(string portalBase, string uuid, string longId)
        => $"{portalBase}/{uuid}/share/{longId}";

    // ---------------- token ----------------
    private async Task<(string? token, string? why)> TokenAsync(bool force, CancellationToken ct)
    {
        // Unless forced, a cached token is reused only while more than two minutes of its life
        // remain. A token with expires_in 3600 taken at 10:00 is reused until just before 10:58,
        // and the next call after that signs in again.
        if (!force && Tokens.TryGetValue(TokenKey, out var held) && held.ExpiresUtc > DateTime.UtcNow.AddMinutes(2))
            return (held.Token, null);
        // A cancellation the caller requested propagates. A timeout shows up as
        // TaskCanceledException while the caller's token is not cancelled; like network and JSON
        // failures, it becomes a null token with a reason instead of an exception.
        try
        {
            // The form carries the client_credentials grant and the InvoicingAPI scope. A null id
            // or secret is sent as an empty string rather than left out.
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/connect/token");
            req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = _c.ClientId ?? "",
                ["client_secret"] = _cfg.Secret ?? "",
                ["grant_type"] = "client_credentials",
                ["scope"] = "InvoicingAPI",
            });
            // The onbehalfof header asks for a token for that taxpayer. Req adds the same header
            // on every later call so the token and the calls agree.
            if (_c.Intermediary && !string.IsNullOrWhiteSpace(_cfg.Tin))
                req.Headers.TryAddWithoutValidation("onbehalfof", _cfg.Tin);
            using var res = await _http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            // The reason includes the numeric status and at most the first 300 characters of the
            // body.
            if (!res.IsSuccessStatusCode)
                return (null, $"MyInvois refused the sign-in ({(int)res.StatusCode}). Check the Client ID, Client secret and the Dev/Production choice. {Short(text)}");
            using var doc = JsonDocument.Parse(text);
            var token = doc.RootElement.TryGetProperty("access_token", out var t) ? t.GetString() : null;
            if (string.IsNullOrEmpty(token)) return (null, "MyInvois sign-in answered without a token.");
            // If expires_in is missing or not a 32-bit integer, 3600 seconds is assumed.
            var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
            // This overwrites any earlier entry for the key. If two sign-ins race, the one that
            // finishes last stays cached.
            Tokens[TokenKey] = (token, DateTime.UtcNow.AddSeconds(expiresIn));
            return (token, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { return (null, "Could not reach MyInvois to sign in: " + ex.Message); }
    }

    /// <summary>Drop the cached token and sign in again.</summary>
    public async Task<bool> RefreshTokenAsync(CancellationToken ct)
    {
        // The entry is removed first, so if the forced sign-in fails no old token stays cached.
        // The result is true only when a new token was obtained.
        Tokens.TryRemove(TokenKey, out _);
        return (await TokenAsync(true, ct)).token is not null;
    }

    /// <summary>
    /// The caller owns the returned message and disposes it with using. The onbehalfof rule matches
    /// TokenAsync so token and request name the same taxpayer.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod method, string path, string token)
    {
        var req = new HttpRequestMessage(method, ApiBase + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (_c.Intermediary && !string.IsNullOrWhiteSpace(_cfg.Tin))
            req.Headers.TryAddWithoutValidation("onbehalfof", _cfg.Tin);
        return req;
    }

    // ---------------- submit ----------------
    public async Task<GatewayResult> SubmitAsync(string invoiceNo, string payloadJson, CancellationToken ct)
    {
        // A missing setup is reported as Transient, not Rejected, and no network call is made.
        if (!IsConfigured)
            return new GatewayResult(GatewayOutcome.Transient, "The MyInvois connection is not set up (Client ID, Client secret and TIN are needed).", null, null, null);
        var (token, why) = await TokenAsync(false, ct);
        if (token is null) return new GatewayResult(GatewayOutcome.Transient, why!, null, null, null);

        // The hash is taken over exactly the UTF-8 bytes that are base64-encoded below, so the two
        // always describe the same content. The hex is lowered, which gives 64 lowercase
        // characters.
        var bytes = Encoding.UTF8.GetBytes(payloadJson);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Each submission carries one document; codeNumber holds the caller's invoice number.
        var body = JsonSerializer.Serialize(new
        {
            documents = new[]
            {
                new
                {
                    format = "JSON",
                    document = Convert.ToBase64String(bytes),
                    documentHash = hash,
                    codeNumber = invoiceNo,
                },
            },
        });

        using var req = Req(HttpMethod.Post, "/api/v1.0/documentsubmissions", token);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Network failures and timeouts are not caught in this method, so they reach the caller as
        // exceptions, unlike CheckAsync.
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        // Retry-After is passed on only in its delta-seconds form; a date form gives null here.
        return ReadSubmitReply(res.StatusCode, text, res.Headers.RetryAfter?.Delta);
    }

    /// <summary>How a submit answer reads. A 200 or 202 carries the accepted and rejected
    /// documents; a rejected document comes back under rejectedDocuments.</summary>
    public static GatewayResult ReadSubmitReply(HttpStatusCode status, string text, TimeSpan? retryAfter = null)
    {
        var i = (int)status;
        // Only 200 and 202 bodies are read for per-document results; every other status is decided
        // by the code alone, plus the 422 body text.
        if (i is 200 or 202)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // Any entry in rejectedDocuments makes the whole answer Rejected, with the text of
                // the first entry, even if acceptedDocuments is also filled.
                if (root.TryGetProperty("rejectedDocuments", out var rejected)
                    && rejected.ValueKind == JsonValueKind.Array && rejected.GetArrayLength() > 0)
                    return new GatewayResult(GatewayOutcome.Rejected,
                        "LHDN rejected the invoice: " + ErrorText(rejected[0].GetRawText()), null, null, null);

                // Both spellings of the submission id are accepted.
                var sub = root.TryGetProperty("submissionUID", out var s1) ? s1.GetString()
                        : root.TryGetProperty("submissionUid", out var s2) ? s2.GetString() : null;
                if (root.TryGetProperty("acceptedDocuments", out var accepted)
                    && accepted.ValueKind == JsonValueKind.Array && accepted.GetArrayLength() > 0)
                {
                    // Only the first accepted document is read. Its uuid becomes both the document
                    // id and externalId, and the submission id is kept as remoteBatchId. No
                    // validation link exists yet, because the longId only comes from the details
                    // call.
                    var id0 = accepted[0].TryGetProperty("uuid", out var u) ? u.GetString() : null;
                    if (!string.IsNullOrEmpty(id0))
                        return new GatewayResult(GatewayOutcome.Accepted, null,
                            id0, null, ExternalId: id0, SubmissionId: sub, AwaitingValidation: true);
                }
                // A success status with neither list usable, such as an accepted entry without a
                // uuid, leaves the outcome Uncertain rather than guessing.
                return new GatewayResult(GatewayOutcome.Uncertain, "MyInvois answered without saying whether it took the invoice.", null, null, null);
            }
            catch (JsonException) { return new GatewayResult(GatewayOutcome.Uncertain, "MyInvois answer could not be read.", null, null, null); }
        }
        if (i == 401) return new GatewayResult(GatewayOutcome.Unauthorized, "Sign-in expired.", null, null, null);
        // A Retry-After of 30 seconds gives "MyInvois asked us to slow down (wait 30s)."
        if (i == 429) return new GatewayResult(GatewayOutcome.Transient,
            "MyInvois asked us to slow down" + (retryAfter is { } w ? $" (wait {w.TotalSeconds:0}s)" : "") + ".", null, null, null);
        // A 422 whose body mentions DuplicateSubmission is Uncertain, not Rejected, because the
        // document may already be on file. Any other 4xx falls through to Rejected below.
        if (i == 422 && text.Contains("DuplicateSubmission", StringComparison.OrdinalIgnoreCase))
            return new GatewayResult(GatewayOutcome.Uncertain, "MyInvois already has this submission.", null, null, null);
        if (i >= 500) return new GatewayResult(GatewayOutcome.Transient, $"MyInvois had a problem ({i}). It will be tried again.", null, null, null);
        return new GatewayResult(GatewayOutcome.Rejected, $"MyInvois refused it ({i}): {ErrorText(text)}", null, null, null);
    }

    // ---------------- check ----------------
    public async Task<GatewayResult> CheckAsync(string externalId, CancellationToken ct)
    {
        var (token, why) = await TokenAsync(false, ct);
        if (token is null) return new GatewayResult(GatewayOutcome.Transient, why!, null, null, null);
        try
        {
            // The id is escaped so it stays one path segment.
            using var req = Req(HttpMethod.Get, "/api/v1.0/documents/" + Uri.EscapeDataString(externalId) + "/details", token);
            using var res = await _http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            return ReadDetailsReply(res.StatusCode, text, PortalBase, externalId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return new GatewayResult(GatewayOutcome.Transient, "Could not reach MyInvois: " + ex.Message, null, null, null); }
    }

    /// <summary>The details call answers Valid with a longId once LHDN has taken the document;
    /// that longId is what the buyer's validation link is built from.</summary>
    public static GatewayResult ReadDetailsReply(HttpStatusCode status, string text, string portalBase, string uuid)
    {
        var i = (int)status;
        // Every status except 200 and 401, including 404, is Transient, so a missing document
        // reads as still pending.
        if (i == 401) return new GatewayResult(GatewayOutcome.Unauthorized, "Sign-in expired.", null, null, null);
        if (i != 200) return new GatewayResult(GatewayOutcome.Transient, $"MyInvois status check answered {i}.", null, null, null);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Status names are compared case-sensitively. A missing or unknown status falls to the
            // default branch and counts as still being checked.
            var docStatus = root.TryGetProperty("status", out var st) ? st.GetString() : null;
            switch (docStatus)
            {
                case "Valid":
                    // Without a longId the result is still Accepted, but with no validation link.
                    var longId = root.TryGetProperty("longId", out var lid) ? lid.GetString() : null;
                    return new GatewayResult(GatewayOutcome.Accepted, null,
                        uuid, string.IsNullOrEmpty(longId) ? null : ValidationUrl(portalBase, uuid, longId), ExternalId: uuid);
                case "Invalid":
                    // The reasons come only from validationResults, through StepErrors.
                    return new GatewayResult(GatewayOutcome.Rejected, "LHDN checked the invoice and found: " + StepErrors(root), null, null, null);
                case "Cancelled":
                    return new GatewayResult(GatewayOutcome.Rejected, "This document was cancelled at LHDN.", null, null, null);
                default:
                    return new GatewayResult(GatewayOutcome.Transient, "LHDN is still checking the invoice.", null, null, null);
            }
        }
        catch (JsonException) { return new GatewayResult(GatewayOutcome.Transient, "MyInvois status answer could not be read.", null, null, null); }
    }

    /// <summary>Looks the invoice up by its number among the documents sent recently.</summary>
    public async Task<GatewayResult> FindAsync(string invoiceNo, CancellationToken ct)
    {
        var (token, why) = await TokenAsync(false, ct);
        if (token is null) return new GatewayResult(GatewayOutcome.Transient, why!, null, null, null);

        // search window: the last three days up to an hour ahead, up to three pages of it.
        var from = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // Both bounds are taken once, in UTC with the invariant culture, so every page searches
        // the same window. The formatted values contain no characters that need escaping in the
        // query.
        var to = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // With pageSize 100 and at most three pages, no more than 300 documents are examined.
        for (int page = 1; page <= 3; page++)
        {
            // no document type filter: every type this business sends is looked at.
            using var req = Req(HttpMethod.Get,
                $"/api/v1.0/documents/search?submissionDateFrom={from}&submissionDateTo={to}&invoiceDirection=Sent&pageSize=100&pageNo={page}",
                token);
            using var res = await _http.SendAsync(req, ct);
            // A 401 returns Unauthorized with no message; other failures return Transient with the
            // status.
            if (res.StatusCode == HttpStatusCode.Unauthorized) return new GatewayResult(GatewayOutcome.Unauthorized, null, null, null, null);
            if (!res.IsSuccessStatusCode) return new GatewayResult(GatewayOutcome.Transient, $"MyInvois search answered {(int)res.StatusCode}.", null, null, null);

            var (found, more) = ReadSearchPage(await res.Content.ReadAsStringAsync(ct), invoiceNo, PortalBase);
            if (found != null) return found;
            // The loop stops early when a page reports a single page in total or cannot be read.
            if (!more) break;
        }
        // If no match is found within the window, the result is Transient rather than Rejected.
        return new GatewayResult(GatewayOutcome.Transient, "LHDN does not have this invoice yet.", null, null, null);
    }

    /// <summary>One page of a search answer: the document carrying this invoice number if it is
    /// on the page, and whether there is another page to look at.</summary>
    public static (GatewayResult? result, bool morePages) ReadSearchPage(string text, string invoiceNo, string portalBase)
    {
        // An unreadable page gives no result and no further pages, which ends the search.
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.TryGetProperty("result", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in list.EnumerateArray())
                {
                    // The invoice number is matched against internalId with case ignored, so INV-1
                    // matches inv-1.
                    var id = d.TryGetProperty("internalId", out var iv) ? iv.GetString() : null;
                    if (string.Equals(id, invoiceNo, StringComparison.OrdinalIgnoreCase))
                    {
                        var uuid = d.TryGetProperty("uuid", out var u) ? u.GetString() : null;
                        var sub = d.TryGetProperty("submissionUid", out var su1) ? su1.GetString()
                                : d.TryGetProperty("submissionUID", out var su2) ? su2.GetString() : null;
                        var status = d.TryGetProperty("status", out var st) ? st.GetString() : null;
                        var longId = d.TryGetProperty("longId", out var li) ? li.GetString() : null;
                        // A match without a uuid is skipped, and the rest of the page is still
                        // searched.
                        if (!string.IsNullOrEmpty(uuid))
                        {
                            // Valid gives Accepted with a link when a longId exists. Submitted
                            // gives Accepted with no link, flagged as sent to the provider. Any
                            // other status, including null, gives Rejected with the uuid kept as
                            // externalId. In every case the search stops.
                            return status switch
                            {
                                "Valid" => (new GatewayResult(GatewayOutcome.Accepted, null,
                                    uuid, string.IsNullOrEmpty(longId) ? null : ValidationUrl(portalBase, uuid, longId), ExternalId: uuid, SubmissionId: sub), false),
                                "Submitted" => (new GatewayResult(GatewayOutcome.Accepted, null, uuid, null, ExternalId: uuid, SubmissionId: sub, AwaitingValidation: true), false),
                                _ => (new GatewayResult(GatewayOutcome.Rejected, $"LHDN holds this invoice as {status}. Open it in MyInvois to see why.", null, null, uuid, SubmissionId: sub), false),
                            };
                        }
                    }
                }
            }
            // More pages are reported only when metadata.totalPages is an integer above 1.
            bool more = root.TryGetProperty("metadata", out var md)
                     && md.TryGetProperty("totalPages", out var tp) && tp.TryGetInt32(out var total) && total > 1;
            return (null, more);
        }
        catch (JsonException) { return (null, false); }
    }

    /// <summary>
    /// Cuts text to its first 300 characters; shorter text is returned unchanged.
    /// </summary>
    private static string Short(string s) => s.Length <= 300 ? s : s[..300];

    /// <summary>MyInvois' 400 body is a tidy list of coded reasons; the raw JSON is unreadable.</summary>
    public static string ErrorText(string json)
    {
        // Collects every message at any depth, drops repeats, keeps the first 8, joins them with "
        // | " and cuts the result to 300 characters. For
        // {"error":{"code":"A1","message":"Bad","details":[{"code":"B2","message":"No
        // TIN","target":"tin"}]}} it gives "A1: Bad | B2: No TIN (tin)". Text that is not JSON, or
        // that has no messages, is returned raw, cut to 300 characters.
        var lines = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            Walk(doc.RootElement, lines);
        }
        catch (JsonException) { return Short(json); }
        return lines.Count > 0
            ? Short(string.Join(" | ", lines.Distinct().Take(8)))
            : Short(json);
    }

    /// <summary>
    /// Only validationResults is searched. When it holds no messages, a fixed hint to open the
    /// document in MyInvois is returned.
    /// </summary>
    private static string StepErrors(JsonElement root)
    {
        var lines = new List<string>();
        if (root.TryGetProperty("validationResults", out var v)) Walk(v, lines);
        return lines.Count > 0 ? Short(string.Join(" | ", lines.Distinct().Take(8))) : "the invoice failed validation (open it in MyInvois for details).";
    }

    /// <summary>
    /// Walks depth-first and adds a parent's message before those of its children. A message must
    /// be a non-blank string. A code or target that is not a string is left out of the line.
    /// </summary>
    private static void Walk(JsonElement e, List<string> into)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            if (e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(m.GetString()))
            {
                var code = e.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                var target = e.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                into.Add((code == null ? "" : code + ": ") + m.GetString() + (target == null ? "" : $" ({target})"));
            }
            // The walk still descends after a message is added, so reasons nested under a reported
            // object are collected too.
            foreach (var p in e.EnumerateObject()) Walk(p.Value, into);
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var x in e.EnumerateArray()) Walk(x, into);
    }
}
