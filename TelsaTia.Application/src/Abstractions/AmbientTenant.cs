/*
 * Pins a tenant id to the current async call chain, for background work that has no request to
 * read one from. Use sets it and hands back a scope that restores the earlier value on Dispose;
 * Current reads it.
 */
namespace TelsaTia.Application.Abstractions;

/// <summary>
/// The tenant a BACKGROUND TASK is working for — for code that has no HTTP request to
/// read a tenant from.
///
/// It is an <see cref="AsyncLocal{T}"/> scope, not a long-lived field: a singleton
/// background worker that visited several tenants' queues would otherwise keep reading
/// the LAST tenant it touched. Use it on a short, dedicated async flow and dispose it.
/// </summary>
public static class AmbientTenant
{
    private static readonly AsyncLocal<Guid> Value = new();

    /// <summary>The pinned tenant, or <see cref="Guid.Empty"/> when not inside a <see cref="Use"/> scope.</summary>
    public static Guid Current => Value.Value;

    /// <summary>
    /// Pins <paramref name="tenantId"/> as the ambient tenant until the returned scope is
    /// disposed, restoring whatever was pinned before (scopes nest).
    /// </summary>
    public static IDisposable Use(Guid tenantId)
    {
        // Captured so scopes nest: after Use(A) then Use(B), Current reads B; disposing B's scope
        // gives A again, and disposing A's gives Guid.Empty.
        var previous = Value.Value;
        Value.Value = tenantId;
        return new Scope(previous);
    }

    private sealed class Scope(Guid previous) : IDisposable
    {
        public void Dispose() => Value.Value = previous;
    }
}
