/*
 * Throttles repeated failed sign-ins per key, using a windowed failure count in a process-wide
 * dictionary and, when a scope factory is supplied, a matching LoginLocks row in the database so
 * that a lock outlasts a restart. Callers check with ThrowIfLocked(Async) before verifying
 * credentials, then report the outcome through Failed(Async) or Succeeded(Async). Each async
 * method runs its in-memory twin first, then does its database step in its own scope and swallows
 * every database error except cancellation. Both stores lock a key for LockFor once five failures
 * come within LockFor of each other.
 */
using System.Collections.Concurrent;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Application.Admin;

/// <summary>
/// In-memory backstop for the wrong-PIN / wrong-password lockout: this is a small self-hosted deployment, so one API instance,
/// so a dictionary of windowed failure counts is enough - it is belt-and-braces on top of the database lockout (what stops someone
/// working through a restart), and it keeps working if that pass is not wired.
/// </summary>
public sealed class LoginAttempts
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan LockFor = TimeSpan.FromMinutes(10);
    private static DateTime _lastCleanup = DateTime.MinValue;

    // A scope factory so the lockout record survives a restart (a process restart used to reset every counter to zero - and
    // PIN lockout is per user, a 4-digit PIN giving free retries is brute-forcible). Null only in unit tests that new this up
    // directly; the ASP.NET container always supplies it.
    private readonly IServiceScopeFactory? scopes;

    /// <summary>
    /// Holds each key's failure count, lock expiry and last failure time; DateTime.MinValue in
    /// LockedUntilUtc means no lock has been set. The comparer makes keys case-insensitive here,
    /// while the database rows rely on Norm for that.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Failures, DateTime LockedUntilUtc, DateTime LastFailureUtc)> _state =
        new(StringComparer.OrdinalIgnoreCase);

    public LoginAttempts(IServiceScopeFactory? scopes = null) => this.scopes = scopes;

    public void ThrowIfLocked(string key, DateTime nowUtc)
    {
        if (!_state.TryGetValue(key, out var entry) || entry.LockedUntilUtc <= nowUtc)
        {
            return;
        }

        // Rounds the remaining time up, so 4 minutes 10 seconds left reads "5 minutes" and 20
        // seconds reads "1 minute". The 429 status marks this as a throttling error.
        var minutes = Math.Max(1, (int)Math.Ceiling((entry.LockedUntilUtc - nowUtc).TotalMinutes));
        throw new AppException($"Too many wrong attempts. Try again in {minutes} minute{(minutes == 1 ? "" : "s")}.", 429);
    }

    public void Failed(string key, DateTime nowUtc)
    {
        _ = _state.AddOrUpdate(
            key,
            _ => (1, DateTime.MinValue, nowUtc),
            (_, e) =>
            {
                // The count restarts at 1 after a lock has run out or after a gap longer than
                // LockFor; otherwise it grows. Failures at minutes 0, 1, 2, 3 and 4 lock the key
                // until minute 14, and any further failure while locked moves the lock to ten
                // minutes after that failure.
                var failures = (e.LockedUntilUtc != DateTime.MinValue && e.LockedUntilUtc <= nowUtc) || nowUtc - e.LastFailureUtc > LockFor
                    ? 1
                    : e.Failures + 1;
                return (failures, failures >= MaxFailures ? nowUtc + LockFor : DateTime.MinValue, nowUtc);
            });

        // Above 2000 keys, sweeps out entries that have been idle for longer than LockFor and are
        // not locked; ConcurrentDictionary allows removal during this enumeration.
        if (_state.Count > 2000)
        {
            foreach (var (k, v) in _state)
            {
                if (nowUtc - v.LastFailureUtc > LockFor && v.LockedUntilUtc <= nowUtc)
                {
                    _ = _state.TryRemove(k, out _);
                }
            }
        }
    }

    /// <summary>
    /// A successful sign-in drops the key's count and any lock at once.
    /// </summary>
    public void Succeeded(string key)
    {
        _ = _state.TryRemove(key, out _);
    }

    /// <summary>
    /// Canonical key form: normalise before lookup so one attacker cannot fill the lockout table with case aliases of one value
    /// (upstream review: a differently cased username formed a new bucket each time). Keys are hashed once they get long, so a login
    /// cannot store a huge string per attempt.
    /// </summary>
    private static string Norm(string key)
    {
        // Lower-cases the key for the database rows. Keys over 200 characters become "h:" plus the
        // hex SHA-256 of the lower-cased text, so every stored key stays at most 200 characters.
        key = key.ToLowerInvariant();
        return key.Length > 200 ? "h:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))) : key;
    }

    public async Task ThrowIfLockedAsync(string key, DateTime nowUtc, CancellationToken ct = default)
    {
        ThrowIfLocked(key, nowUtc);
        if (scopes is null)
        {
            return;
        }

        DateTime until;
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
            var norm = Norm(key);
            // When there is no row, FirstOrDefaultAsync yields DateTime.MinValue, which never
            // passes the check below, so an unknown key counts as unlocked.
            until = await db.LoginLocks.AsNoTracking().Where(x => x.Key == norm).Select(x => x.LockedUntilUtc).FirstOrDefaultAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // swallow DB errors (db full / readonly / corrupt). This is a best-effort
            // defence-in-depth lockout; the in-memory 5-strike ThrowIfLocked above is
            // unaffected and stays in force, so a degraded DB makes login MORE permissive
            // not less safe.
            return;
        }

        if (until > nowUtc)
        {
            var minutes = Math.Max(1, (int)Math.Ceiling((until - nowUtc).TotalMinutes));
            throw new AppException($"Too many wrong attempts. Try again in {minutes} minute{(minutes == 1 ? "" : "s")}.", 429);
        }
    }

    public async Task FailedAsync(string key, DateTime nowUtc, CancellationToken ct = default)
    {
        Failed(key, nowUtc);
        if (scopes is null)
        {
            return;
        }

        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
            var norm = Norm(key);
            var row = await db.LoginLocks.FirstOrDefaultAsync(x => x.Key == norm, ct);
            if (row is null)
            {
                row = new LoginLock { Key = norm, LockedUntilUtc = DateTime.MinValue };
                _ = db.LoginLocks.Add(row);
            }

            // Applies the in-memory rule to the row: a row with earlier failures, no expired lock
            // and a last failure within LockFor counts on, while a fresh or stale row restarts at
            // 1.
            if (row.Failures != 0 && (row.LockedUntilUtc == DateTime.MinValue || row.LockedUntilUtc > nowUtc) && nowUtc - row.LastFailureUtc <= LockFor)
            {
                ++row.Failures;
            }
            else
            {
                row.Failures = 1;
            }

            row.LockedUntilUtc = row.Failures >= MaxFailures ? nowUtc + LockFor : DateTime.MinValue;
            row.LastFailureUtc = nowUtc;
            _ = await db.SaveChangesAsync(ct);

            // Prune stale rows with a DB delete, at most once every 10 minutes, rather than
            // enumerating them into an in-memory list.
            if (nowUtc - _lastCleanup > TimeSpan.FromMinutes(10))
            {
                // The timestamp is static, so all instances share one ten-minute pruning interval.
                // It is set before the delete runs, so a delete that fails waits for the next
                // interval.
                _lastCleanup = nowUtc;
                var cutoff = nowUtc - LockFor;
                // Removes rows that have been idle longer than LockFor and whose lock has ended,
                // the same test the in-memory sweep uses.
                _ = await db.LoginLocks.Where(x => x.LastFailureUtc < cutoff && x.LockedUntilUtc <= nowUtc).ExecuteDeleteAsync(ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // see ThrowIfLockedAsync above - same defence-in-depth posture, the in-memory
            // 5-strike lockout is unaffected by DB errors.
        }
    }

    public async Task SucceededAsync(string key, CancellationToken ct = default)
    {
        Succeeded(key);
        if (scopes is null)
        {
            return;
        }

        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
            var norm = Norm(key);
            // Deletes the row in the database without loading it, which clears both the count and
            // the lock.
            _ = await db.LoginLocks.Where(x => x.Key == norm).ExecuteDeleteAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // see ThrowIfLockedAsync above.
        }
    }
}
