/*
 * Configures the sync tables: processed-message records, the outbox queue, and key-value sync
 * state.
 */
using TelsaTia.Domain.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class ProcessedMessageConfig : IEntityTypeConfiguration<ProcessedMessage> {
    public void Configure(EntityTypeBuilder<ProcessedMessage> b) {
        // The store never generates this Id, so the caller must set it, and saving a second row
        // with the same Id fails on the primary key.
        b.Property(x => x.Id).ValueGeneratedNever();
        b.Property(x => x.Type).HasMaxLength(60);
    }
}

internal sealed class OutboxConfig : IEntityTypeConfiguration<OutboxMessage> {
    public void Configure(EntityTypeBuilder<OutboxMessage> b) {
        b.Property(x => x.Type).HasMaxLength(60);
        // Status comes first in the index, so the rows in one status can be read in creation
        // order.
        b.HasIndex(x => new { x.Status, x.CreatedAtUtc });
    }
}

internal sealed class SyncStateConfig : IEntityTypeConfiguration<SyncState> {
    public void Configure(EntityTypeBuilder<SyncState> b) {
        b.HasKey(x => x.Key);
        b.Property(x => x.Key).HasMaxLength(80);
    }
}
