/*
 * Wires ApiExceptionMiddleware into the pipeline and classifies requests by path prefix, matched
 * per segment and ignoring case, so /apix is not an API request.
 */
namespace TelsaTia.PosUi;

public static class PosUiExtensions
{
    public static IApplicationBuilder UseApiExceptions(this IApplicationBuilder app)
        => app.UseMiddleware<ApiExceptionMiddleware>();

    /// <summary>True for /api/** and /hw/** requests.</summary>
    public static bool IsApiRequest(this HttpRequest request)
        => request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
           || request.Path.StartsWithSegments("/hw", StringComparison.OrdinalIgnoreCase);
}
