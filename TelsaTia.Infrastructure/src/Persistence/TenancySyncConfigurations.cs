/*
 * Sets column lengths for the local installation record and for issued licences, with a unique
 * licence id and a non-unique lookup by installation.
 */
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class InstallationInfoConfig : IEntityTypeConfiguration<InstallationInfo>
{
    public void Configure(EntityTypeBuilder<InstallationInfo> b)
    {
        b.Property(x => x.InstallationId).HasMaxLength(40);
        // Tokens are held in columns of up to 4000 characters, here and in IssuedLicense.
        b.Property(x => x.AppliedToken).HasMaxLength(4000);
    }
}

internal sealed class IssuedLicenseConfig : IEntityTypeConfiguration<IssuedLicense>
{
    public void Configure(EntityTypeBuilder<IssuedLicense> b)
    {
        b.Property(x => x.Customer).HasMaxLength(200);
        b.Property(x => x.InstallationId).HasMaxLength(40);
        b.Property(x => x.PackageCode).HasMaxLength(40);
        b.Property(x => x.Token).HasMaxLength(4000);
        b.Property(x => x.RevokedReason).HasMaxLength(300);
        b.Property(x => x.Note).HasMaxLength(300);
        b.HasIndex(x => x.LicenseId).IsUnique();
        // Not unique, so one installation may hold several licence rows.
        b.HasIndex(x => x.InstallationId);
    }
}
