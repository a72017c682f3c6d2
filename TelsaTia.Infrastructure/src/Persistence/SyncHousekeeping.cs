/*
 * Adds indexes to entities that other configurations also map. Time-based indexes on outbox and
 * processed messages support batch cleanup, while branch and shift indexes on cash movements and
 * sales support multi-branch reports.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Infrastructure.Persistence;

/// <summary>
/// فهرس مساعد لتنظيف رسائل العبور المكتملة بدفعات (OutboxCleanupJob /
/// ProcessedCleanupJob) — دون مسح كل الجدول ذي الـSUM.
/// </summary>
internal sealed class OutboxHousekeepingIndex : IEntityTypeConfiguration<OutboxMessage>
{
    /// <summary>
    /// Status comes first, so cleanup can scan one status in SentAtUtc order across all tenants.
    /// </summary>
    public void Configure(EntityTypeBuilder<OutboxMessage> b) =>
        b.HasIndex(x => new { x.Status, x.SentAtUtc });
}

internal sealed class ProcessedHousekeepingIndex : IEntityTypeConfiguration<ProcessedMessage>
{
    public void Configure(EntityTypeBuilder<ProcessedMessage> b) =>
        b.HasIndex(x => x.ProcessedAtUtc);
}

// فهارس مركّبة تدعم شاشات/تقارير الإدارة الشاملة متعددة الفروع
// (سجل الحركات/الشفتات/اليومية/المركز) بدون مسح بحسب الفرع.

internal sealed class CashMovementBranchIndex : IEntityTypeConfiguration<CashMovement>
{
    /// <summary>
    /// When both configurations are applied, this adds a branch-aware index next to the
    /// tenant-and-time one in CashMovementConfig.
    /// </summary>
    public void Configure(EntityTypeBuilder<CashMovement> b) =>
        b.HasIndex(x => new { x.TenantId, x.BranchId, x.OccurredAtUtc });
}

internal sealed class SaleShiftIndex : IEntityTypeConfiguration<Sale>
{
    public void Configure(EntityTypeBuilder<Sale> b) =>
        b.HasIndex(x => new { x.TenantId, x.ShiftId, x.Status });
}
