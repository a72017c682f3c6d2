/*
 * Serves till files embedded in the assembly at /pos-assets/{file}, open to anonymous callers and
 * cached for an hour.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TelsaTia.PosUi.Controllers;

/// <summary>
/// The till's own stylesheet and scripts, served from the assembly's embedded resources instead of from wwwroot.
/// </summary>
[AllowAnonymous]
public sealed class PosAssetsController : Controller
{
    [HttpGet("/pos-assets/{file}")]
    [ResponseCache(Duration = 3600)]
    public IActionResult Get(string file)
    {
        // The lookup uses the literal name pos-assets/ plus the file, and any name with no
        // matching embedded resource gets a 404.
        var stream = typeof(PosAssetsController).Assembly
            .GetManifestResourceStream($"pos-assets/{file}");
        if (stream is null) return NotFound();

        // Example: app.css maps to text/css, while .woff falls back to application/octet-stream;
        // the match is case-sensitive, so .JS also falls back.
        var type = Path.GetExtension(file) switch
        {
            ".js" => "text/javascript",
            ".css" => "text/css",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream",
        };
        return File(stream, type);
    }
}
