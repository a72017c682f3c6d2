/*
 * Caps the price label length and indexes prices by tenant and product; the index is not unique,
 * so one product can have several price rows.
 */
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class ProductPriceConfig : IEntityTypeConfiguration<ProductPrice> {
    public void Configure(EntityTypeBuilder<ProductPrice> b) {
        b.Property(x => x.Label).HasMaxLength(60);
        b.HasIndex(x => new { x.TenantId, x.ProductId });
    }
}
