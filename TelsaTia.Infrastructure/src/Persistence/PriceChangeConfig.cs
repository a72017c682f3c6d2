/*
 * Configures price change records with indexes by tenant and change time, by run, and by product.
 */
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class PriceChangeConfig : IEntityTypeConfiguration<PriceChange> {
    public void Configure(EntityTypeBuilder<PriceChange> b) {
        b.Property(x => x.RunLabel).HasMaxLength(120);
        b.HasIndex(x => new { x.TenantId, x.ChangedAtUtc });
        b.HasIndex(x => x.RunId);
        b.HasIndex(x => x.ProductId);
        // Difference has no column, so a database-side filter on it cannot be translated.
        b.Ignore(x => x.Difference);
    }
}
