/*
 * Configures branch stock transfers and their lines. Each transfer has a document number unique
 * within its tenant, indexes by status and by sending and receiving branch, and lines that are
 * deleted along with it. The value totals and discrepancy flags are left unmapped.
 */
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class StockTransferConfig : IEntityTypeConfiguration<StockTransfer> {
    public void Configure(EntityTypeBuilder<StockTransfer> b) {
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.Note).HasMaxLength(500);
        b.Property(x => x.DiscrepancyNote).HasMaxLength(500);
        b.HasIndex(x => new { x.TenantId, x.DocumentNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.Status });
        b.HasIndex(x => x.FromBranchId);
        b.HasIndex(x => x.ToBranchId);
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.StockTransferId).OnDelete(DeleteBehavior.Cascade);
        b.Ignore(x => x.SentValue);
        b.Ignore(x => x.ReceivedValue);
        b.Ignore(x => x.DiscrepancyValue);
        // None of these four properties has a column, so a query cannot filter or sort on them in
        // the database.
        b.Ignore(x => x.HasDiscrepancy);
    }
}

internal sealed class StockTransferLineConfig : IEntityTypeConfiguration<StockTransferLine> {
    public void Configure(EntityTypeBuilder<StockTransferLine> b) {
        b.Property(x => x.Description).HasMaxLength(200);
        b.Property(x => x.DiscrepancyReason).HasMaxLength(200);
        b.HasIndex(x => x.ProductId);
        b.Ignore(x => x.Discrepancy);
    }
}
