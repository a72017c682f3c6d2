/*
 * Maps the cash and banking entities to tables: column lengths, one stored-value exclusion, one
 * cascade rule and the indexes behind lookups. Each class is its own IEntityTypeConfiguration
 * whose Configure runs while the model is built, so no state is shared between them. Most indexes
 * lead with TenantId, so they help only queries that filter on the tenant first.
 */
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class CashMovementConfig : IEntityTypeConfiguration<CashMovement>
{
    public void Configure(EntityTypeBuilder<CashMovement> b)
    {
        // With a provider that enforces column lengths, saving a longer value fails instead of
        // being cut short.
        b.Property(x => x.DocumentNo).HasMaxLength(40);
        b.Property(x => x.CategoryName).HasMaxLength(80);
        b.Property(x => x.Reference).HasMaxLength(80);
        b.Property(x => x.PaidTo).HasMaxLength(120);
        b.Property(x => x.Note).HasMaxLength(300);
        b.Property(x => x.BankAccountName).HasMaxLength(120);
        // Document numbers are unique per tenant only: two tenants may share a number, but a
        // repeat inside one tenant makes SaveChanges fail.
        b.HasIndex(x => new { x.TenantId, x.DocumentNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.OccurredAtUtc });
        b.HasIndex(x => x.ShiftId);
        b.HasIndex(x => x.BankAccountId);
        // DrawerEffect gets no column, so it is never stored and cannot be used in a query
        // translated to SQL.
        b.Ignore(x => x.DrawerEffect);
    }
}

internal sealed class ExpenseCategoryConfig : IEntityTypeConfiguration<ExpenseCategory>
{
    public void Configure(EntityTypeBuilder<ExpenseCategory> b)
    {
        b.Property(x => x.Name).HasMaxLength(80);
        // Not unique, so two categories with the same name can exist in one tenant.
        b.HasIndex(x => new { x.TenantId, x.Name });
    }
}

internal sealed class KitchenTicketConfig : IEntityTypeConfiguration<KitchenTicket>
{
    public void Configure(EntityTypeBuilder<KitchenTicket> b)
    {
        b.Property(x => x.TicketNo).HasMaxLength(40);
        b.Property(x => x.Station).HasMaxLength(40);
        b.Property(x => x.OrderLabel).HasMaxLength(60);
        b.Property(x => x.StaffName).HasMaxLength(120);
        b.Property(x => x.Note).HasMaxLength(300);
        // Lines have no navigation back to the ticket, and deleting a ticket also deletes its
        // lines.
        b.HasMany(x => x.Lines).WithOne()
         .HasForeignKey(l => l.KitchenTicketId)
         .OnDelete(DeleteBehavior.Cascade);
        // Column order matters: this serves filters on tenant, on tenant and branch, or on all
        // three, but not on branch or status alone.
        b.HasIndex(x => new { x.TenantId, x.BranchId, x.Status });
    }
}

internal sealed class KitchenTicketLineConfig : IEntityTypeConfiguration<KitchenTicketLine>
{
    public void Configure(EntityTypeBuilder<KitchenTicketLine> b)
    {
        b.Property(x => x.Description).HasMaxLength(200);
        b.Property(x => x.Note).HasMaxLength(200);
    }
}

internal sealed class ShiftDepositConfig : IEntityTypeConfiguration<ShiftDeposit>
{
    public void Configure(EntityTypeBuilder<ShiftDeposit> b)
    {
        b.Property(x => x.BankAccountName).HasMaxLength(120);
        b.Property(x => x.Reference).HasMaxLength(60);
        b.Property(x => x.Note).HasMaxLength(300);
        b.Property(x => x.VoidReason).HasMaxLength(300);
        b.HasIndex(x => new { x.TenantId, x.BranchId, x.BusinessDate });
    }
}

internal sealed class DayCloseConfig : IEntityTypeConfiguration<DayClose>
{
    public void Configure(EntityTypeBuilder<DayClose> b)
    {
        b.Property(x => x.ClosedByName).HasMaxLength(120);
        b.Property(x => x.Note).HasMaxLength(500);
        b.Property(x => x.ReopenReason).HasMaxLength(300);
        // At most one close per branch and business date, so closing the same date twice fails,
        // unlike the non-unique deposit index above.
        b.HasIndex(x => new { x.TenantId, x.BranchId, x.BusinessDate }).IsUnique();
    }
}

internal sealed class BankAccountConfig : IEntityTypeConfiguration<BankAccount>
{
    public void Configure(EntityTypeBuilder<BankAccount> b)
    {
        b.Property(x => x.Name).HasMaxLength(120);
        b.Property(x => x.BankName).HasMaxLength(120);
        b.Property(x => x.AccountNo).HasMaxLength(60);
        b.Property(x => x.BranchName).HasMaxLength(120);
        b.HasIndex(x => new { x.TenantId, x.Name });
    }
}
