/*
 * Records an unexpected exception through ErrorReporter and returns the reference it issues. It
 * also stores that reference in HttpContext.Items so later code in the same request can read it
 * back via Reference.
 */
using TelsaTia.Application.Support;
using TelsaTia.Domain.Support;
namespace TelsaTia.PosUi;

/// <summary>Records an unexpected exception as a support fault and returns the
/// reference number. A fresh scope is used so recording still works when the DbContext
/// inside the failing request was poisoned. If recording itself fails, a new
/// reference is still returned.</summary>
public static class FaultRecorder
{
    public const string ItemKey = "telsatia.error-reference";

    public static async Task<string> RecordAsync(HttpContext http, Exception ex, ErrorSource source)
    {
        try
        {
            var scopes = http.RequestServices.GetService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>();
            // Without a scope factory or a reporter, a reference is still made, but nothing is
            // recorded and Items is left unset.
            if (scopes is null) return ErrorLog.NewReference();
            using var scope = scopes.CreateScope();
            var reporter = scope.ServiceProvider.GetService<ErrorReporter>();
            if (reporter is null) return ErrorLog.NewReference();
            var reference = await reporter.RecordAsync(ex,
                new ErrorContext(source, http.Request.Path, http.Request.Method,
                    ErrorSeverity.Error), http.RequestAborted);
            http.Items[ItemKey] = reference;
            return reference;
        }
        catch
        {
            return ErrorLog.NewReference();   // recording itself failed, still give a reference
        }
    }

    /// <summary>
    /// Stays null until RecordAsync has stored a reference for this request, and also when only a
    /// fallback reference was returned.
    /// </summary>
    public static string? Reference(this HttpContext http)
        => http.Items.TryGetValue(ItemKey, out var v) ? v as string : null;
}
