/*
 * Lets a service write stock through the ordinary services without those services queueing their
 * own outbox rows: OfflineDocService queues one document command instead. The IOutbox
 * implementation checks Suppressed and drops Enqueue calls while it is true.
 */
namespace TelsaTia.Application.Sync;

/// <summary>Scoped, so suppression only ever covers the current unit of work.</summary>
public sealed class OutboxGate
{
    private int _depth;

    /// <summary>True while at least one Suppress handle is open.</summary>
    public bool Suppressed => _depth > 0;

    public IDisposable Suppress()
    {
        _depth++;
        return new Handle(this);
    }

    private sealed class Handle(OutboxGate owner) : IDisposable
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
