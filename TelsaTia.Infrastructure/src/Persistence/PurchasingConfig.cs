/*
 * Configures the purchasing documents. Purchase orders, goods receipts and purchase returns each
 * own their lines through a cascading foreign key, while supplier payments and allocations have no
 * child rows. Every header's document number is unique within its tenant, and headers are indexed
 * by tenant and supplier. Receipts and their lines are also indexed back to the order and order
 * line they refer to.
 */
using TelsaTia.Domain.Purchasing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class PurchaseOrderConfig : IEntityTypeConfiguration<PurchaseOrder> {
    public void Configure(EntityTypeBuilder<PurchaseOrder> b) {
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.Note).HasMaxLength(500);
        b.HasIndex(x => new { x.TenantId, x.DocumentNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.SupplierId });
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.PurchaseOrderId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class PurchaseOrderLineConfig : IEntityTypeConfiguration<PurchaseOrderLine> {
    public void Configure(EntityTypeBuilder<PurchaseOrderLine> b) {
        b.Property(x => x.Description).HasMaxLength(200);
        b.HasIndex(x => x.ProductId);
        // Outstanding has no column, so its value exists only on the loaded object, and a LINQ
        // filter on it cannot be translated to SQL.
        b.Ignore(x => x.Outstanding);
    }
}

internal sealed class GoodsReceiptConfig : IEntityTypeConfiguration<GoodsReceipt> {
    public void Configure(EntityTypeBuilder<GoodsReceipt> b) {
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.SupplierInvoiceNo).HasMaxLength(60);
        b.Property(x => x.Note).HasMaxLength(500);
        b.HasIndex(x => new { x.TenantId, x.DocumentNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.SupplierId });
        // Indexes the order link, so the receipts for one order can be found without a table scan.
        b.HasIndex(x => x.PurchaseOrderId);
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.GoodsReceiptId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class GoodsReceiptLineConfig : IEntityTypeConfiguration<GoodsReceiptLine> {
    public void Configure(EntityTypeBuilder<GoodsReceiptLine> b) {
        b.Property(x => x.Description).HasMaxLength(200);
        b.Property(x => x.BatchNo).HasMaxLength(60);
        b.HasIndex(x => x.ProductId);
        b.HasIndex(x => x.PurchaseOrderLineId);
    }
}

internal sealed class PurchaseReturnConfig : IEntityTypeConfiguration<PurchaseReturn> {
    public void Configure(EntityTypeBuilder<PurchaseReturn> b) {
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.Reason).HasMaxLength(200);
        b.HasIndex(x => new { x.TenantId, x.DocumentNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.SupplierId });
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.PurchaseReturnId).OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>
/// Return lines get only a length cap; by EF Core convention their PurchaseReturnId foreign key is
/// still indexed.
/// </summary>
internal sealed class PurchaseReturnLineConfig : IEntityTypeConfiguration<PurchaseReturnLine> {
    public void Configure(EntityTypeBuilder<PurchaseReturnLine> b) {
        b.Property(x => x.Description).HasMaxLength(200);
    }
}

internal sealed class SupplierPaymentConfig : IEntityTypeConfiguration<SupplierPayment> {
    public void Configure(EntityTypeBuilder<SupplierPayment> b) {
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.Reference).HasMaxLength(80);
        b.Property(x => x.Note).HasMaxLength(300);
        // Uniqueness holds only within this table, so a payment and a receipt may carry the same
        // number.
        b.HasIndex(x => new { x.TenantId, x.DocumentNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.SupplierId });
    }
}

internal sealed class SupplierAllocationConfig : IEntityTypeConfiguration<SupplierAllocation> {
    public void Configure(EntityTypeBuilder<SupplierAllocation> b) {
        // Allocations have no document number of their own and are found by tenant and supplier,
        // by receipt, or by source.
        b.HasIndex(x => new { x.TenantId, x.SupplierId });
        b.HasIndex(x => x.GoodsReceiptId);
        b.HasIndex(x => x.SourceId);
    }
}
