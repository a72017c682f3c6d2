/*
 * Shares sync state with the console through plain properties without locking. A semaphore
 * starting at zero lets TriggerNow wake a waiting sync loop early, and repeated triggers collapse
 * into one pending wake.
 */
namespace TelsaTia.Agent.Sync;

/// <summary>Connectivity and sync state shared with the till console.</summary>
public sealed class SyncStatus
{
    private readonly SemaphoreSlim _wake = new(0);

    /// <summary>Trigger an immediate sync (used after pair, rescan, manual).</summary>
    public void TriggerNow()
    {
        if (_wake.CurrentCount == 0)
            _wake.Release();
    }

    public async Task WaitAsync(TimeSpan delay, CancellationToken ct)
    {
        // The true/false result is ignored, so callers cannot tell a wake from a timeout.
        // Cancellation also just returns.
        try { await _wake.WaitAsync(delay, ct); }
        catch (OperationCanceledException) { /* treat as timeout */ }
    }

    public bool Online { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public string? LastError { get; set; }
    public int Pending { get; set; }
    public int Rejected { get; set; }
    public bool Locked { get; set; }
}
