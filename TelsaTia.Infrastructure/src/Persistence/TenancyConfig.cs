/*
 * Configures branch locations, login lockouts, label templates and recipes, mostly through unique
 * indexes that allow only one row per key.
 */
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

internal sealed class BranchLocationConfig : IEntityTypeConfiguration<BranchLocation> {
    public void Configure(EntityTypeBuilder<BranchLocation> b) {
        // Allows at most one location row for each branch within a tenant.
        b.HasIndex(x => new { x.TenantId, x.BranchId }).IsUnique();
    }
}

internal sealed class LoginLockConfig : IEntityTypeConfiguration<LoginLock> {
    public void Configure(EntityTypeBuilder<LoginLock> b) {
        b.Property(x => x.Key).HasMaxLength(200);
        // The index leaves the tenant out, so each Key value can exist only once in the whole
        // table.
        b.HasIndex(x => x.Key).IsUnique();
    }
}

internal sealed class LabelTemplateConfig : IEntityTypeConfiguration<LabelTemplate> {
    public void Configure(EntityTypeBuilder<LabelTemplate> b) {
        b.Property(x => x.Name).HasMaxLength(80);
        b.Property(x => x.Json).HasMaxLength(4000);
        // A tenant cannot have two templates with the same name.
        b.HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
    }
}

internal sealed class RecipeConfig : IEntityTypeConfiguration<Recipe> {
    public void Configure(EntityTypeBuilder<Recipe> b) {
        b.Property(x => x.Name).HasMaxLength(160);
        b.Property(x => x.Note).HasMaxLength(500);
        // Allows one recipe per product within a tenant, and the recipe's lines are deleted along
        // with it.
        b.HasIndex(x => new { x.TenantId, x.ProductId }).IsUnique();
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.RecipeId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class RecipeLineConfig : IEntityTypeConfiguration<RecipeLine> {
    public void Configure(EntityTypeBuilder<RecipeLine> b) {
        b.HasIndex(x => x.IngredientProductId);
    }
}
