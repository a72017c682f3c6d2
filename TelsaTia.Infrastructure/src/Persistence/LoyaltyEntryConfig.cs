/*
 * Sets note and sale-number lengths for loyalty entries and indexes them for per-customer history
 * in time order and for per-sale lookup.
 */
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

/// <summary>سلة الولاء — حركات مكسب/استبدال لكل عملية بيع (إن كان فيها عميل).</summary>
internal sealed class LoyaltyEntryConfig : IEntityTypeConfiguration<LoyaltyEntry>
{
    public void Configure(EntityTypeBuilder<LoyaltyEntry> b)
    {
        b.Property(x => x.Note).HasMaxLength(200);
        b.Property(x => x.SaleDocumentNo).HasMaxLength(40);
        b.HasIndex(x => new { x.TenantId, x.CustomerId, x.CreatedAtUtc });
        // Not unique, so one sale may carry several entries of the same Kind.
        b.HasIndex(x => new { x.TenantId, x.SaleId, x.Kind });
    }
}
