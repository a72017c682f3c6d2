/*
 * Shapes carried by the till's offline document queue: the goods-receipt command queued with its
 * till reference, and one queued document as the till lists it.
 */
using TelsaTia.Application.Purchasing;

namespace TelsaTia.Application.Sync;

/// <summary>A goods receipt recorded at the till, replayed on the cloud by SyncPushProcessor.</summary>
public sealed record GrnCommand(Guid DocumentId, string TillRef, GrnRequest Request);

/// <summary>One outbox row of a document the till queued; Status is the OutboxStatus name.</summary>
public sealed record QueuedDocument(Guid Id, string Type, string TillRef, DateTime CreatedAtUtc, string Status,
    string? LastError);
