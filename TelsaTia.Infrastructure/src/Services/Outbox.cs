/*
 * Stages an OutboxMessage row in the caller's context, so the event is written by the same
 * SaveChangesAsync (and transaction) as the business change it describes. While OutboxGate is
 * suppressed (OfflineDocService replaying one document through ordinary services) calls are
 * dropped.
 */
using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Sync;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sync;

namespace TelsaTia.Infrastructure.Services;

/// <summary>
/// <see cref="IOutbox"/> over <see cref="IAppDbContext.OutboxMessages"/>: one pending row per
/// call, carrying the event type, the aggregate id and the payload serialised with the shared
/// <see cref="JsonDefaults.Options"/> (the form the till's SyncEngine pushes).
/// </summary>
public sealed class Outbox(IAppDbContext db, ICurrentContext ctx, IClock clock, OutboxGate gate) : IOutbox
{
    public void Enqueue(string type, Guid aggregateId, object payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentNullException.ThrowIfNull(payload);
        if (gate.Suppressed) return;

        // The row starts in the entity's default status (pending), with no attempts.
        db.OutboxMessages.Add(new OutboxMessage
        {
            TenantId = ctx.TenantId,
            Type = type,
            AggregateId = aggregateId,
            PayloadJson = JsonSerializer.Serialize(payload, payload.GetType(), JsonDefaults.Options),
            CreatedAtUtc = clock.UtcNow,
        });
    }
}
