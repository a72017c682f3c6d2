/*
 * Maps sync failure records and repair jobs with their parts and events. Failures are indexed for
 * listing open ones by time and are keyed uniquely on the message. A repair job owns its parts and
 * events through cascading foreign keys, while its computed amounts stay unstored.
 */
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Fiscal;
using TelsaTia.Domain.Repairs;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

/// <summary>فشل الترحيل — يسجّل ما فشل تلقائيًا لكي يُعاد لاحقًا.</summary>
internal sealed class SyncFailureConfig : IEntityTypeConfiguration<SyncFailure>
{
    public void Configure(EntityTypeBuilder<SyncFailure> b)
    {
        b.Property(x => x.Type).HasMaxLength(60);
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.Error).HasMaxLength(500);
        b.Property(x => x.Resolution).HasMaxLength(200);
        // Leading with tenant and IsResolved lets a list of open failures read one index range
        // already ordered by AtUtc.
        b.HasIndex(x => new { x.TenantId, x.IsResolved, x.AtUtc });
        // This index has no TenantId, so a second row for the same MessageId fails to insert even
        // under another tenant.
        b.HasIndex(x => x.MessageId).IsUnique();
    }
}

// ===========================================================================
//  الإصلاح / طلبات الخدمة (RepairJob)
// ===========================================================================

internal sealed class RepairJobConfig : IEntityTypeConfiguration<RepairJob>
{
    public void Configure(EntityTypeBuilder<RepairJob> b)
    {
        b.Property(x => x.JobNo).HasMaxLength(40);
        b.Property(x => x.CustomerName).HasMaxLength(120);
        b.Property(x => x.Phone).HasMaxLength(40);
        b.Property(x => x.DeviceBrand).HasMaxLength(80);
        b.Property(x => x.DeviceModel).HasMaxLength(120);
        b.Property(x => x.Imei).HasMaxLength(40);
        b.Property(x => x.Accessories).HasMaxLength(300);
        b.Property(x => x.ConditionNotes).HasMaxLength(600);
        b.Property(x => x.Fault).HasMaxLength(600);
        b.Property(x => x.Diagnosis).HasMaxLength(600);
        b.Property(x => x.WarrantyRef).HasMaxLength(80);
        b.Property(x => x.SaleDocumentNo).HasMaxLength(40);
        b.Property(x => x.CloseNote).HasMaxLength(300);
        // These four amounts get no columns, so they are not stored and cannot be used in a filter
        // or sort run by the database.
        b.Ignore(x => x.PartsTotal);
        b.Ignore(x => x.Total);
        b.Ignore(x => x.AdvanceHeld);
        b.Ignore(x => x.BalanceDue);
        // A repeated job number inside one tenant fails on save, while different tenants may reuse
        // it.
        b.HasIndex(x => new { x.TenantId, x.JobNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.Status });
        // Not unique, so one IMEI can appear on several jobs.
        b.HasIndex(x => new { x.TenantId, x.Imei });
        // Parts and events have no navigation back to the job and are deleted together with it.
        b.HasMany(x => x.Parts).WithOne()
            .HasForeignKey(p => p.RepairJobId).OnDelete(DeleteBehavior.Cascade);
        b.HasMany(x => x.Events).WithOne()
            .HasForeignKey(e => e.RepairJobId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class RepairPartConfig : IEntityTypeConfiguration<RepairPart>
{
    public void Configure(EntityTypeBuilder<RepairPart> b)
    {
        b.Property(x => x.Description).HasMaxLength(200);
    }
}

internal sealed class RepairEventConfig : IEntityTypeConfiguration<RepairEvent>
{
    public void Configure(EntityTypeBuilder<RepairEvent> b)
    {
        b.Property(x => x.Text).HasMaxLength(500);
        b.Property(x => x.UserName).HasMaxLength(120);
    }
}
