/*
 * Runs one scheduled cleanup pass whose steps depend on the host kind. A PC host deletes delivered
 * outbox rows, while a cloud host deletes old receipt records, rebuilds recent daily totals and
 * purges expired audit entries. Both prune fault records through SupportService. Each step's count
 * goes into a MaintenanceResult, so a host can log or skip reporting on it.
 */
namespace TelsaTia.Application.Common;

using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Reports;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Sync;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Housekeeping the host runs on a schedule.
/// Cloud: prunes old sync-receipt records, rebuilds the last 7 days of daily totals and purges expired
/// audit entries. On-prem PC: prunes sync-outbox rows that were already sent.
/// Both hosts prune old fault records.
/// </summary>
public sealed class MaintenanceService
{
    private readonly IAppDbContext db;
    private readonly IClock clock;
    private readonly PosHostOptions host;
    private readonly Reports.SalesSummaryService summaries;
    private readonly SupportService support;
    private readonly AuditLogService audit;

    public const int KeepSentMessagesDays = 30;     // on-prem: delivered-outbox retention (a bounded local buffer)
    public const int KeepProcessedMessagesDays = 120;  // cloud: receipt retention (the idempotency ledger)
    public const int KeepErrorsDays = 90;

    public MaintenanceService(IAppDbContext db, IClock clock, PosHostOptions host,
        Reports.SalesSummaryService summaries, SupportService support, AuditLogService audit)
    {
        this.db = db; this.clock = clock; this.host = host; this.summaries = summaries;
        this.support = support; this.audit = audit;
    }

    public async Task<MaintenanceResult> RunAsync(CancellationToken ct = default)
    {
        // Read once so that every cutoff in this run is measured from the same instant.
        var now = clock.UtcNow;

        int sent = 0, processed = 0;
        if (!host.IsCloud)
        {
            // Example: run at noon on the 31st of a month, rows sent before noon on the 1st are
            // deleted. Rows with no SentAtUtc are never deleted here.
            var cutoff = now.AddDays(-KeepSentMessagesDays);
            // ExecuteDeleteAsync deletes in the database without loading or tracking rows, so no
            // SaveChanges is needed and the caller's pending changes are untouched.
            sent = await db.OutboxMessages
                .Where(m => m.Status == OutboxStatus.Sent && m.SentAtUtc != null && m.SentAtUtc < cutoff)
                .ExecuteDeleteAsync(ct);
        }
        else
        {
            // Receipt records older than 120 days are deleted; newer ones stay.
            var cutoff = now.AddDays(-KeepProcessedMessagesDays);
            processed = await db.ProcessedMessages.Where(m => m.ProcessedAtUtc < cutoff).ExecuteDeleteAsync(ct);
        }

        // Runs on both hosts; the returned count goes into the result.
        var errors = await support.PruneAsync(KeepErrorsDays, ct);

        // Only the cloud host rebuilds the daily totals (the last 7 days).
        var days = host.IsCloud ? await summaries.CatchUpAsync(7, ct) : 0;

        // Audit retention - CLOUD only. On-prem the audit is kept complete - purging it at the till would
        // lose a terminal's security history.
        var auditRemoved = host.IsCloud ? await audit.PurgeExpiredAsync(ct) : 0;

        // Steps skipped for this host kind report zero.
        return new MaintenanceResult(sent, processed, errors, days, auditRemoved);
    }
}

/// <summary>What a maintenance run cleared.</summary>
public sealed record MaintenanceResult(int SentMessagesRemoved, int ProcessedMessagesRemoved,
    int ErrorsRemoved, int SummaryDaysBuilt, int AuditEntriesRemoved = 0)
{
    /// <summary>
    /// True when any single count is above zero; all zeros means the run changed nothing.
    /// </summary>
    public bool DidAnything => SentMessagesRemoved + ProcessedMessagesRemoved + ErrorsRemoved + SummaryDaysBuilt
                               + AuditEntriesRemoved > 0;
    /// <summary>
    /// Gives one line covering all five counts, or "nothing to clear" when every count is zero.
    /// </summary>
    public string Summary() => DidAnything
        ? $"{SentMessagesRemoved} sent message(s), {ProcessedMessagesRemoved} receipt record(s), {ErrorsRemoved} old " +
          $"fault(s) and {AuditEntriesRemoved} expired audit entry(ies) cleared; {SummaryDaysBuilt} day(s) of totals rebuilt"
        : "nothing to clear";
}
