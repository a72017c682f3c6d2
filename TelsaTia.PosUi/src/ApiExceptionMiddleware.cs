/*
 * Turns exceptions thrown by later middleware on /api requests into a JSON failure envelope with a
 * matching status code. Domain errors become 400, application errors keep their own status, and
 * anything else becomes 500. Every status of 500 or more is logged and recorded through
 * FaultRecorder, and its reply carries the support reference that recording returns.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Support;

namespace TelsaTia.PosUi;

/// <summary>Converts AppException into a JSON ApiResponse envelope for /api
/// requests. Only unexpected 500s are recorded and get a support reference.</summary>
public sealed class ApiExceptionMiddleware
{
    private readonly RequestDelegate next;
    private readonly ILogger<ApiExceptionMiddleware> log;

    public ApiExceptionMiddleware(RequestDelegate next, ILogger<ApiExceptionMiddleware> log)
    { this.next = next; this.log = log; }

    public async Task InvokeAsync(HttpContext http)
    {
        // Non-API requests keep the MVC/HTML error path (UseExceptionHandler)
        // Only /api responses are converted into ApiResponse envelopes
        if (!http.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
        {
            await next(http);
            return;
        }

        // The filter is checked before unwinding. Once headers are sent, the status can no longer
        // change, so the exception propagates instead; cancellations also pass through untouched.
        try
        {
            await next(http);
        }
        catch (Exception ex) when (!http.Response.HasStarted
                                   && ex is not OperationCanceledException)
        {
            var (status, message) = ex switch
            {
                AppException app    => (app.StatusCode, app.Message),
                DomainException dom => (400, dom.Message),
                _                   => (500, "Unexpected error.")
            };
            // This also applies to an AppException whose StatusCode is 5xx, so its own message is
            // replaced by the reference text.
            if (status >= 500)
            {
                log.LogError(ex, "Unhandled API error on {Path}", http.Request.Path);
                // Store a short reference on the server and send it back to the
                // client so the staff can quote that number.
                var reference = await FaultRecorder.RecordAsync(
                    http, ex, ErrorSource.ServerApi);
                message = $"Unexpected error. Quote reference {reference} to support.";
            }

            http.Response.StatusCode = status;
            http.Response.ContentType = "application/json";
            await http.Response.WriteAsync(
                System.Text.Json.JsonSerializer.Serialize(
                    ApiResponse<object>.Fail(message), JsonDefaults.Options));
        }
    }
}
