/*
 * Contract for a data fix, with a stable id to tell fixes apart and a run step given the context
 * and SQL dialect.
 */
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Infrastructure.Persistence.Schema;

/// <summary>
/// A data fix that runs against the database with the given SQL dialect.
/// </summary>
public interface IDataMigration
{
    /// <summary>Stable, unique id.</summary>
    string Id { get; }

    Task RunAsync(DbContext db, SqlDialect dialect, CancellationToken ct);
}
