/*
 * HTTP access to the cloud API. Activation posts the code, machine name and app version to the URL
 * it is given, without a token. The other calls go through Authed, which reads the current config
 * on every request, unprotects the stored token and adds it as a bearer header. SendAsync unwraps
 * the ApiResponse envelope. It returns Data only when the HTTP status, the Success flag and Data
 * all check out, and throws CloudException otherwise. Callers therefore get either data or an
 * exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Inventory;

namespace TelsaTia.Agent.Sync;

/// <summary>Thrown when the cloud answered but refused; message is safe to show on the device console.</summary>
public sealed class CloudException(string message, System.Net.HttpStatusCode status) : Exception(message)
{
    /// <summary>
    /// The HTTP status of the reply. When the cloud answered 2xx but set Success to false, it is
    /// that 2xx code.
    /// </summary>
    public System.Net.HttpStatusCode Status { get; } = status;
}

/// <summary>HTTP client for talking to Cloud.</summary>
public sealed class CloudClient(HttpClient http, AgentConfigStore store, TokenVault vault, PosHostOptions host)
{
    public Task<ActivateTerminalResponse?> ActivateAsync(string cloudUrl, string code, CancellationToken ct)
    {
        // TrimEnd keeps a configured URL ending in '/' from producing a double slash before the
        // path.
        var req = new HttpRequestMessage(HttpMethod.Post, cloudUrl.TrimEnd('/') + "/api/terminals/activate")
        {
            Content = JsonContent.Create(new ActivateTerminalRequest(code, Environment.MachineName, host.AppVersion),
                options: JsonDefaults.Options)
        };
        return SendAsync<ActivateTerminalResponse>(req, ct);
    }

    public Task<PushResponse?> PushAsync(PushRequest body, CancellationToken ct)
        => SendAsync<PushResponse>(Authed(HttpMethod.Post, "/api/sync/push", body), ct);

    /// <summary>
    /// The cursor is sent as given, and each pull asks for at most 500 items.
    /// </summary>
    public Task<PullResponse?> PullAsync(long cursor, CancellationToken ct)
        => SendAsync<PullResponse>(Authed(HttpMethod.Get, $"/api/sync/pull?cursor={cursor}&limit=500"), ct);

    public Task<IReadOnlyList<StockTransfer>?> IncomingTransfersAsync(CancellationToken ct)
        => SendAsync<IReadOnlyList<StockTransfer>>(Authed(HttpMethod.Get, "/api/sync/transfers/incoming"), ct);

    public Task<StockSnapshotResponse?> StockAsync(CancellationToken ct)
        => SendAsync<StockSnapshotResponse>(Authed(HttpMethod.Get, "/api/sync/stock"), ct);

    private HttpRequestMessage Authed(HttpMethod method, string path, object? body = null)
    {
        var cfg = store.Current;
        // A null from Unprotect stops the call before any HTTP is sent.
        var token = vault.Unprotect(cfg.ProtectedToken)
                    ?? throw new InvalidOperationException("Till is not activated.");
        var req = new HttpRequestMessage(method, cfg.CloudUrl.TrimEnd('/') + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            req.Content = JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options);
        return req;
    }

    private async Task<T?> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await http.SendAsync(req, ct);

        ApiResponse<T>? body = null;
        // When the body is not JSON, body stays null, and the error below falls back to the status
        // code, for example "Cloud returned HTTP 502."
        try { body = await res.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonDefaults.Options, ct); }
        catch (JsonException) { /* non-JSON error page (proxy, HTML 404) */ }

        // A 2xx reply with Success false, or with no Data, still throws, using the server's
        // message when there is one.
        if (!res.IsSuccessStatusCode || body is null || !body.Success || body.Data is null)
            throw new CloudException(body?.Message ?? $"Cloud returned HTTP {(int)res.StatusCode}.", res.StatusCode);

        return body.Data;
    }
}
