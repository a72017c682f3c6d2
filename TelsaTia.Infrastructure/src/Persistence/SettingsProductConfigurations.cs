/*
 * Maps customer groups, group prices, per-tenant tax-integration settings and the outbox of
 * invoices sent to the tax authority. Only lengths, decimal precision and indexes are set. The
 * unique indexes allow one settings row per tenant and one outbox entry per tenant, kind and
 * invoice number.
 */
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Fiscal;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelsaTia.Infrastructure.Persistence;

/// <summary>مجموعة عملاء — مستوى خصم على مجموعة بدلًا من عميل واحد.</summary>
internal sealed class CustomerGroupConfig : IEntityTypeConfiguration<CustomerGroup>
{
    public void Configure(EntityTypeBuilder<CustomerGroup> b)
    {
        b.Property(x => x.Name).HasMaxLength(80);
        b.Property(x => x.Notes).HasMaxLength(300);
    }
}

/// <summary>سعر خاص لصنف داخل مجموعة — يُحلّ قبل الخصم العام.</summary>
internal sealed class GroupPriceConfig : IEntityTypeConfiguration<GroupPrice>
{
    public void Configure(EntityTypeBuilder<GroupPrice> b)
    {
        // Not unique, so this index does not stop two prices for the same product in one group.
        b.HasIndex(x => new { x.TenantId, x.GroupId, x.ProductId });
    }
}

/// <summary>إعداد التكامل الضريبي — صف واحد لكل مستأجر.</summary>
internal sealed class FiscalSettingsConfig : IEntityTypeConfiguration<FiscalSettings>
{
    public void Configure(EntityTypeBuilder<FiscalSettings> b)
    {
        b.Property(x => x.Environment).HasMaxLength(20);
        b.Property(x => x.Tin).HasMaxLength(40);
        b.Property(x => x.SiteId).HasMaxLength(40);
        b.Property(x => x.TaxCodeMap).HasMaxLength(1000);
        b.Property(x => x.AlertEmail).HasMaxLength(200);
        b.Property(x => x.Provider).HasMaxLength(40);
        b.Property(x => x.ConfigJson).HasMaxLength(4000);
        b.Property(x => x.SecretProtected).HasMaxLength(2000);
        // Precision 18 with scale 2 allows 16 digits before the point and two after, so
        // 9999999999999999.99 is the largest value the column holds.
        b.Property(x => x.OfflineMaxAmount).HasPrecision(18, 2);
        b.HasIndex(x => x.TenantId).IsUnique();
    }
}

/// <summary>طابور تسليم الفاتورة الضريبية (مع بصمتها). العمود Total/Tax بدقة عشرية.</summary>
internal sealed class FiscalOutboxConfig : IEntityTypeConfiguration<FiscalOutbox>
{
    public void Configure(EntityTypeBuilder<FiscalOutbox> b)
    {
        b.Property(x => x.InvoiceNo).HasMaxLength(60);
        b.Property(x => x.PayloadHash).HasMaxLength(80);
        b.Property(x => x.SchemaVersion).HasMaxLength(40);
        b.Property(x => x.Warnings).HasMaxLength(2000);
        b.Property(x => x.LastError).HasMaxLength(2000);
        b.Property(x => x.FiscalNumber).HasMaxLength(100);
        b.Property(x => x.ValidationUrl).HasMaxLength(500);
        b.Property(x => x.ExternalId).HasMaxLength(100);
        b.Property(x => x.SubmissionId).HasMaxLength(100);
        b.Property(x => x.Total).HasPrecision(18, 2);
        b.Property(x => x.Tax).HasPrecision(18, 2);
        // One invoice number may be queued once for each Kind value, but repeating the same
        // tenant, kind and number fails on save.
        b.HasIndex(x => new { x.TenantId, x.Kind, x.InvoiceNo }).IsUnique();
        b.HasIndex(x => new { x.TenantId, x.SaleId });
        // Suits a query that filters on tenant and status and then ranges or sorts on
        // NextAttemptUtc, such as selecting entries whose retry time has passed.
        b.HasIndex(x => new { x.TenantId, x.Status, x.NextAttemptUtc });
    }
}
