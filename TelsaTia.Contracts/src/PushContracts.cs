/*
 * The till-to-cloud push: a batch of outbox rows plus the till's own sync bookkeeping, and the
 * cloud's verdict per message. SyncEngine (Agent) builds the request; SyncPushProcessor
 * (Application) answers it.
 */
using System.Text.Json;

namespace TelsaTia.Contracts;

/// <summary>One queued outbox row; Payload is the row's JSON sent as nested JSON.</summary>
public sealed record PushMessage(Guid MessageId, string Type, Guid AggregateId, DateTime CreatedAtUtc, JsonElement Payload);

/// <summary>
/// A batch (possibly empty, as a heartbeat) with the till's pending and rejected counts, its pull
/// cursor and its last sync error.
/// </summary>
public sealed record PushRequest(
    string AppVersion,
    IReadOnlyList<PushMessage> Messages,
    int Pending,
    int Rejected,
    long Cursor,
    string? LastError);

/// <summary>The verdict on one message; Error is set for rejected and failed messages.</summary>
public sealed record PushResult(Guid MessageId, PushStatus Status, string? Error = null);

/// <summary>One result per message of the request, matched by MessageId.</summary>
public sealed record PushResponse(IReadOnlyList<PushResult> Results, DateTime ServerTimeUtc);
