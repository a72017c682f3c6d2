/*
 * One sync counter per tenant: AppDbContext bumps it with a single UPDATE ... WHERE TenantId = @t
 * when it stamps versions, so the TenantId lookup is indexed and a second counter for the same
 * tenant is refused by the database.
 */
using TelsaTia.Domain.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class TenantSyncCounterConfig : IEntityTypeConfiguration<TenantSyncCounter>
{
    public void Configure(EntityTypeBuilder<TenantSyncCounter> b)
    {
        b.HasIndex(x => x.TenantId).IsUnique();
    }
}
