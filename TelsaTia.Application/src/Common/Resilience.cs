/*
 * Retries a unit of async work through a fixed backoff table until it succeeds, fails with an
 * error not classed as transient, or the token is cancelled. IsTransient classes a failure by
 * walking the exception chain, matching exception type names and message fragments. The
 * non-generic overload wraps its work so it shares the same loop.
 */
namespace TelsaTia.Application.Common;

using TelsaTia.Application.Abstractions;

/// <summary>
/// Retry policy for transient infrastructure failures. Validation/business errors (AppException family)
/// are never transient - they rethrow at once.
/// </summary>
public static class Resilience
{
    /// <summary>Backoff between attempts - three retries, four attempts in all.</summary>
    public static readonly IReadOnlyList<TimeSpan> Backoff =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(9)];

    /// <summary>Run <paramref name="work"/>, retrying transient failures with backoff.</summary>
    public static async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct = default,
        Action<Exception, int>? onRetry = null)
    {
        // Trace: a transient fail at attempt 0 waits 1s, at 1 waits 3s, at 2 waits 9s; a failure
        // at attempt 3 passes the filter no more and propagates, after 13 seconds of waiting.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await work(ct);
            }
            catch (Exception ex) when (attempt < Backoff.Count && IsTransient(ex) && !ct.IsCancellationRequested)
            {
                // The callback gets the retry number counted from 1 and runs before the wait.
                onRetry?.Invoke(ex, attempt + 1);
                // Cancellation during the wait throws out of the loop instead of retrying.
                await Task.Delay(Backoff[attempt], ct);
            }
        }
    }

    /// <summary>
    /// Wraps the work to return a dummy true so both overloads share one loop.
    /// </summary>
    public static Task RunAsync(Func<CancellationToken, Task> work, CancellationToken ct = default,
        Action<Exception, int>? onRetry = null)
        => RunAsync<bool>(async c => { await work(c); return true; }, ct, onRetry);

    /// <summary>True when the failure is transient infrastructure (offline / timeout / concurrency), not a business rule.</summary>
    public static bool IsTransient(Exception e)
    {
        // TaskCanceledException derives from OperationCanceledException, so at top level it is not
        // transient; only an inner one matches below.
        if (e is AppException || e is OperationCanceledException) return false;
        // Walks the whole InnerException chain, so a wrapped timeout still counts.
        for (Exception? x = e; x is not null; x = x.InnerException)
        {
            // Matches the exact type name, so a subclass with a different name does not match
            // here.
            var tn = x.GetType().Name;
            if (tn is "TimeoutException" or "SocketException" or "IOException" or "HttpRequestException"
                or "DbUpdateConcurrencyException" or "TaskCanceledException")
                return true;

            // Falls back to message text; "connection" counts only together with "closed".
            var msg = x.Message;
            if (msg.Contains("deadlock", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("database is locked", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("transport-level", StringComparison.OrdinalIgnoreCase)
                || (msg.Contains("connection", StringComparison.OrdinalIgnoreCase)
                    && msg.Contains("closed", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }
}
