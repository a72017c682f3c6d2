/*
 * Keeps the till in step with the cloud. SyncEngine does one round trip: it pushes queued outbox
 * rows, pulls change pages, applies incoming transfers and, when asked, a stock snapshot, then
 * records the outcome in the shared SyncStatus. SyncWorker is a hosted loop that calls it on a
 * timer once the stored config says the till is activated. SyncWorker reads Online from SyncStatus
 * to choose its next wait.
 */
using TelsaTia.Agent.Hardware;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Support;
using TelsaTia.Application.Sync;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Support;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Text.Json;

namespace TelsaTia.Agent.Sync;

/// <summary>
/// One push-then-pull round trip with retry.
/// Push: send outbox rows in order, record accept/reject, and stop once a
///       batch makes no progress (ordering is sacred).
/// Pull: keep pulling while the cloud reports more, so a fresh install catches
///       the whole history instead of one page.
/// Stock snapshot refresh piggybacks when asked for.
/// </summary>
public sealed class SyncEngine(
    IAppDbContext db, CloudClient cloud, ChangeApplier changes,
    StockSnapshotApplier stock, IncomingTransferApplier incoming,
    SyncStatus status, PosHostOptions host, ILogger<SyncEngine> log)
{
    /// <summary>
    /// Catch clauses are matched in order, so a 401 CloudException counts as locked before the
    /// general clause can call it offline. Exceptions of other types escape to the caller, but the
    /// finally block still refreshes the counts.
    /// </summary>
    public async Task RunOnceAsync(bool includeStock, CancellationToken ct)
    {
        try
        {
            await PushAsync(ct);
            await PullAsync(ct);
            try
            {
                var inbound = await cloud.IncomingTransfersAsync(ct);
                await incoming.ApplyAsync(inbound, ct);
            }
            catch (CloudException ex) when (ex.Status == HttpStatusCode.NotFound)
            {
                // older cloud version — quietly skip.
            }
            // SyncWorker asks for stock once more than five minutes have passed since its last
            // online stock run, and setup always asks.
            if (includeStock)
            {
                var snap = await cloud.StockAsync(ct);
                await stock.ApplyAsync(snap, ct);
            }

            status.Online = true; status.Locked = false; status.LastError = null;
            status.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (CloudException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            // The token was refused because the till isn't activated — not
            // offline; the owner has to enable it.
            status.Online = true; status.Locked = true;
            status.LastError = ex.Message;
            log.LogWarning("Cloud refused this till: {Message}", ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or CloudException)
        {
            // Locked is left as it was, so a till locked on an earlier cycle stays marked locked
            // while offline.
            status.Online = false;
            status.LastError = ex.Message;
        }
        finally
        {
            status.Pending = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Pending);
            status.Rejected = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Rejected);
        }
    }

    /// <summary>
    /// Works through batches of up to 50 of the oldest pending rows. Rows the cloud neither
    /// accepted nor rejected stay Pending and, being oldest, lead the next batch. Example: if 49
    /// rows are accepted and 1 is left, another pass starts with that row. If no row in a batch of
    /// 50 is accepted, duplicate or rejected, push ends until the next cycle.
    /// </summary>
    private async Task PushAsync(CancellationToken ct)
    {
        while (true)
        {
            var batch = await db.OutboxMessages
                .Where(o => o.Status == OutboxStatus.Pending)
                .OrderBy(o => o.CreatedAtUtc)
                .Take(50)
                .ToListAsync(ct);

            // Push ends with a heartbeat only when the outbox has been drained; leaving because a
            // batch made no progress skips it.
            if (batch.Count == 0)
            {
                await HeartbeatAsync(ct);
                return;
            }

            var pending = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Pending, ct);
            var rejected = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Rejected, ct);
            var cursor = await changes.GetCursorAsync(ct);
            // Each PayloadJson is parsed to a JsonElement so it is sent as nested JSON; a row that
            // isn't valid JSON makes JsonSerializer throw JsonException, which RunOnceAsync
            // doesn't catch.
            var request = new PushRequest(
                host.AppVersion,
                batch.Select(m => new PushMessage(m.Id, m.Type, m.AggregateId, m.CreatedAtUtc,
                    JsonSerializer.Deserialize<JsonElement>(m.PayloadJson))).ToList(),
                pending, rejected, cursor, status.LastError);

            var resp = await cloud.PushAsync(request, ct);
            var progressed = false;
            foreach (var r in resp.Results)
            {
                // Results are matched by message id, so their order doesn't matter and ids not in
                // this batch are ignored.
                var row = batch.FirstOrDefault(x => x.Id == r.MessageId);
                if (row is null) continue;
                row.Attempts++;
                switch (r.Status)
                {
                    case PushStatus.Accepted:
                    case PushStatus.Duplicate:
                        row.Status = OutboxStatus.Sent;
                        row.SentAtUtc = DateTime.UtcNow;
                        row.LastError = null;
                        progressed = true;
                        break;
                    case PushStatus.Rejected:
                        row.Status = OutboxStatus.Rejected;
                        row.LastError = r.Error;
                        progressed = true;     // the loop moves on past it
                        log.LogError("Cloud rejected {Type} {Id}: {Error}",
                            row.Type, row.AggregateId, r.Error);
                        break;
                    // Any other status only records the error; the row stays Pending and is sent
                    // again.
                    default:
                        row.LastError = r.Error;
                        break;
                }
            }
            await db.SaveChangesAsync(ct);
            if (!progressed) return;   // nothing moved — retry on the next cycle
        }
    }

    /// <summary>Touch last-contact on the cloud with an empty batch, so
    /// the terminal shows "seen" even while there's nothing to sync.</summary>
    private async Task HeartbeatAsync(CancellationToken ct)
    {
        var pending = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Pending, ct);
        var rejected = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Rejected, ct);
        var cursor = await changes.GetCursorAsync(ct);
        await cloud.PushAsync(new PushRequest(host.AppVersion,
            [], pending, rejected, cursor, status.LastError), ct);
    }

    private async Task PullAsync(CancellationToken ct)
    {
        // Pulls at most 200 pages per round trip and leaves the rest for the next cycle. The
        // cursor is read again before each page, after the previous page has been applied.
        for (var page = 0; page < 200; page++)
        {
            var cursor = await changes.GetCursorAsync(ct);
            var resp = await cloud.PullAsync(cursor, ct);
            await changes.ApplyAsync(resp, ct);
            if (!resp.HasMore) return;
        }
    }
}

/// <summary>Background worker: run a round trip on a cadence, when activated.</summary>
public sealed class SyncWorker(
    IServiceProvider sp, AgentConfigStore store, SyncStatus status,
    ILogger<SyncWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var lastStock = DateTime.MinValue;
        // Back off when the cloud won't take us — tight retry loops against a
        // refusing endpoint just fill logs while the till stays offline.
        var delay = TimeSpan.FromSeconds(5);
        while (!stop.IsCancellationRequested)
        {
            var interval = TimeSpan.FromSeconds(Math.Max(5, store.Current.SyncIntervalSeconds));
            if (store.Current.IsActivated)
            {
                try
                {
                    // A new scope for each cycle gives the engine fresh scoped services, such as
                    // its database context, for one round trip.
                    using var scope = sp.CreateScope();
                    var engine = scope.ServiceProvider.GetRequiredService<SyncEngine>();
                    var includeStock = DateTime.UtcNow - lastStock > TimeSpan.FromMinutes(5);
                    await engine.RunOnceAsync(includeStock, stop);
                    // The stock timer restarts only after a cycle that ended online, so a failed
                    // stock pull is tried again next cycle. Backoff example: from the initial 5 s,
                    // offline cycles wait 10, 20, 40, 80, 160, then 300 s, where the wait stays.
                    if (status.Online && includeStock) lastStock = DateTime.UtcNow;

                    // Reachable → the fixed interval; unreachable → grow out to 5 min.
                    delay = status.Online ? interval
                        : TimeSpan.FromSeconds(Math.Min(300, Math.Max(delay.TotalSeconds * 2, 10)));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // OperationCanceledException is excluded from this catch, so cancellation ends
                    // the loop; other errors thrown out of RunOnceAsync land here with a fixed
                    // 60-second wait.
                    log.LogError(ex, "Sync cycle failed");
                    // Only errors that Resilience.IsTransient doesn't class as transient go to the
                    // error reporter.
                    if (!Resilience.IsTransient(ex))
                        await RecordAsync(ex, stop);
                    delay = TimeSpan.FromSeconds(60);
                }
            }
            else
            {
                delay = interval;   // not activated — nothing to back off from
            }
            await status.WaitAsync(delay, stop);
        }
    }

    /// <summary>Record a round-trip failure so ops can see it.</summary>
    private async Task RecordAsync(Exception ex, CancellationToken ct)
    {
        try
        {
            using var scope = sp.CreateScope();
            var rep = scope.ServiceProvider.GetService<ErrorReporter>();
            if (rep is null) return;
            await rep.RecordAsync(ex,
                new ErrorContext(ErrorSource.AgentSync, "sync", "WORKER"), ct);
        }
        catch { /* the logger already has it */ }
    }
}
