/*
 * Holds the outcome of an upgrade run as an immutable record, deriving its Changed and Ok flags
 * and its Summary text from the fresh-database flag, the steps and any failure message.
 */
namespace TelsaTia.Infrastructure.Persistence.Schema;

/// <summary>
/// Outcome of a schema/data upgrade run, for logging the pending DDL/DML actions and for the
/// rollback snapshot's manifest.
/// </summary>
public sealed record SchemaUpgradeReport(
    bool FreshDatabase,
    IReadOnlyList<SchemaStep> Steps,
    TimeSpan Duration,
    string? Failure = null)
{
    /// <summary>True when this run actually changed the database (created it or applied the desired schema).</summary>
    public bool Changed => FreshDatabase || Steps.Count > 0;

    /// <summary>
    /// Success means only that no failure message was recorded.
    /// </summary>
    public bool Ok => Failure is null;

    /// <summary>
    /// Human-readable digest, e.g. "2 created, 1 added, 1 backfilled", "New database created.",
    /// "Database already up to date." or "Upgrade failed: …".
    /// </summary>
    public string Summary()
    {
        // Checks run in priority order, so a failure is reported even on a fresh database.
        if (Failure is not null) return "Upgrade failed: " + Failure;
        if (FreshDatabase) return "New database created.";
        if (!Changed) return "Database already up to date.";
        // Steps are grouped by action in first-appearance order, so steps Created, Added, Created
        // give "2 created, 1 added".
        return string.Join(", ", Steps.GroupBy(s => s.Action)
            .Select(g => $"{g.Count()} {g.Key.ToString().ToLowerInvariant()}"));
    }
}
