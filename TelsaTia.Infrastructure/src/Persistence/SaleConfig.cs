/*
 * Sets the table rules for sales and what hangs off them: length caps on free-text columns, and
 * indexes for looking up sales by tenant and customer, tenant and time, shift, and returned sale.
 * Each sale owns its lines and payments through a SaleId foreign key on the child rows, so
 * deleting a sale deletes both collections with it.
 */
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class SaleConfig : IEntityTypeConfiguration<Sale> {
    public void Configure(EntityTypeBuilder<Sale> b) {
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.CustomerName).HasMaxLength(160);
        b.Property(x => x.PrescriptionNo).HasMaxLength(60);
        b.Property(x => x.PrescriberName).HasMaxLength(120);
        b.Property(x => x.PatientName).HasMaxLength(120);
        b.Property(x => x.Note).HasMaxLength(500);
        b.Property(x => x.ReturnReason).HasMaxLength(200);
        b.Property(x => x.AuthorizedByName).HasMaxLength(120);
        b.HasIndex(x => new { x.TenantId, x.CustomerId });
        b.HasIndex(x => x.ReturnOfSaleId);
        // The number is unique only within a tenant, so two tenants may each hold S-1, but a
        // second S-1 in one tenant fails with a database error on save.
        b.HasIndex(x => new { x.TenantId, x.DocumentNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.OccurredAtUtc });
        b.HasIndex(x => x.ShiftId);
        // WithOne() takes no argument, so a line holds the SaleId key but has no navigation back
        // to its sale.
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.SaleId).OnDelete(DeleteBehavior.Cascade);
        b.HasMany(x => x.Payments).WithOne().HasForeignKey(p => p.SaleId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class SaleLineConfig : IEntityTypeConfiguration<SaleLine> {
    public void Configure(EntityTypeBuilder<SaleLine> b) {
        b.Property(x => x.Description).HasMaxLength(200);
        b.HasIndex(x => x.ProductId);
        b.HasIndex(x => x.ReturnOfLineId);
        b.Property(x => x.SerialNo).HasMaxLength(40);
        b.HasIndex(x => x.SerialNo);
    }
}

internal sealed class SalePaymentConfig : IEntityTypeConfiguration<SalePayment> {
    public void Configure(EntityTypeBuilder<SalePayment> b) => b.Property(x => x.Reference).HasMaxLength(80);
}

internal sealed class ShiftConfig : IEntityTypeConfiguration<Shift> {
    public void Configure(EntityTypeBuilder<Shift> b) => b.HasIndex(x => new { x.TerminalId, x.Status });
}

internal sealed class HeldOrderConfig : IEntityTypeConfiguration<HeldOrder> {
    public void Configure(EntityTypeBuilder<HeldOrder> b) {
        b.Property(x => x.Label).HasMaxLength(60);
        b.HasIndex(x => x.BranchId);
    }
}

internal sealed class DocumentSequenceConfig : IEntityTypeConfiguration<DocumentSequence> {
    public void Configure(EntityTypeBuilder<DocumentSequence> b) {
        b.Property(x => x.Scope).HasMaxLength(80);
        // Allows at most one row for each pair of tenant and scope value.
        b.HasIndex(x => new { x.TenantId, x.Scope }).IsUnique();
    }
}
