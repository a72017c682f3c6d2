/*
 * Marks the current unit of work (one DI scope) as replaying documents a till already accepted,
 * so permission checks pass for them. Begin returns a handle; scopes nest, and the flag clears
 * when the outermost handle is disposed.
 */
namespace TelsaTia.Application.Sync;

/// <summary>Scoped: SyncPushProcessor opens it around a replay; PermissionService reads Active.</summary>
public sealed class ReplayScope
{
    private int _depth;

    /// <summary>True while at least one Begin handle is open.</summary>
    public bool Active => _depth > 0;

    public IDisposable Begin()
    {
        _depth++;
        return new Handle(this);
    }

    private sealed class Handle(ReplayScope owner) : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            owner._depth--;
        }
    }
}
