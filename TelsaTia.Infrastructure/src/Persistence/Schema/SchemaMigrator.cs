/*
 * Brings an existing relational database in line with the EF Core model at startup. It works in
 * this order: create an empty database straight from the model, make sure the history table
 * exists, take a cross-instance lock, then plan and run additive DDL in one transaction. After
 * that, each pending data migration runs in its own transaction together with its history row. All
 * work goes through the one DbContext, so the lock, the transactions and the raw commands share
 * its connection. Failures inside UpgradeAsync are caught and returned in the report, not thrown.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelsaTia.Infrastructure.Persistence.Schema;

/// <summary>
/// Brings the database in line with the model every time the server starts.
///
/// <list type="bullet">
/// <item>
/// <description>
/// <b>The live schema is read from the database.</b>
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Only additive change is automatic.</b> Creating a table, adding a column, or adding
/// a foreign key or index. Renames, drops and type changes are left alone.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Each data migration carries a stable id and is recorded in the history table once it
/// succeeds.</b> They run in id order.
/// </description>
/// </item>
/// </list>
/// </summary>
public sealed class SchemaMigrator
{
    /// <summary>History table.</summary>
    public const string HistoryTable = "__TelsaTiaSchema";

    /// <summary>
    /// Every command, transaction and lock goes through this context's connection, so they all run
    /// in one database session.
    /// </summary>
    private readonly DbContext _db;
    private readonly ILogger<SchemaMigrator>? _log;
    private readonly IEnumerable<IDataMigration> _dataMigrations;
    /// <summary>
    /// Quotes identifiers in the current provider's style and is used by every DDL builder below.
    /// </summary>
    private readonly ISqlGenerationHelper _sql;

    public SchemaMigrator(
        DbContext db,
        IEnumerable<IDataMigration> dataMigrations,
        ILogger<SchemaMigrator>? log = null)
    {
        _db = db;
        _log = log;
        _dataMigrations = dataMigrations;
        _sql = db.GetService<ISqlGenerationHelper>();
    }

    /// <summary>
    /// Chosen by substring of the provider name: "Sqlite" gives SQLite and "Npgsql" gives
    /// PostgreSQL. Any other name, including a null one, is treated as SQL Server.
    /// </summary>
    public SqlDialect Dialect
    {
        get
        {
            var provider = _db.Database.ProviderName;
            return provider?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) == true
                ? SqlDialect.Sqlite
                : provider?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) == true
                    ? SqlDialect.PostgreSql
                    : SqlDialect.SqlServer;
        }
    }

    /// <summary>
    /// Errors inside the try, cancellation included, come back as a report with the error message
    /// and the steps recorded so far, not as an exception.
    /// </summary>
    public async Task<SchemaUpgradeReport> UpgradeAsync(CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        var steps = new List<SchemaStep>();

        try
        {
            var creator = _db.GetService<IRelationalDatabaseCreator>();
            // Decides two things below: whether the additive plan runs at all, and whether data
            // migrations are executed or only stamped.
            bool fresh = false;

            // A brand-new database is created directly from the model. Replaying a chain of
            // additive steps on top of it would be slower and pointless.
            if (!await creator.ExistsAsync(ct) || !await creator.HasTablesAsync(ct))
            {
                await _db.Database.EnsureCreatedAsync(ct);
                fresh = true;
                steps.Add(new SchemaStep(SchemaAction.DatabaseCreated, "database"));
            }

            // The history table is not part of the model, so it must be created even right after
            // EnsureCreatedAsync. It has to exist before AppliedAsync reads it.
            await EnsureHistoryTableAsync(ct);

            // Two deployment hosts installed at the same moment would otherwise race on the
            // DDL and the data backfills.
            await using var gate = await LockAsync(ct);

            // Read after the lock is taken, so an instance that waited on the lock sees the ids
            // stamped by the instance that held it.
            var applied = await AppliedAsync(ct);

            if (!fresh)
            {
                var live = await LiveSchema.ReadAsync(_db, Dialect, ct);

                // Which existing tables have data decides whether a foreign key or unique
                // index over a newly added column is added at all.
                var populated = await NonEmptyTablesAsync(live, ct);

                // ToList runs the lazy Plan to completion, so all SQL is generated and every step
                // is added to steps before any statement executes. A failing statement therefore
                // still leaves the full plan in the report.
                var plan = Plan(live, steps, populated.Contains).ToList();

                if (plan.Count > 0)
                {
                    // All DDL statements share one transaction. If one throws, the transaction is
                    // disposed without a commit and the exception reaches the catch below.
                    await using var tx = await _db.Database.BeginTransactionAsync(ct);
                    foreach (var sql in plan)
                    {
                        _log?.LogInformation("Schema upgrade: {Sql}", sql);
                        await _db.Database.ExecuteSqlRawAsync(sql, ct);
                    }
                    await tx.CommitAsync(ct);
                }
            }

            // On a fresh database the data steps are only stamped - the fresh model has no
            // placeholders to find.
            foreach (var m in _dataMigrations.OrderBy(m => m.Id, StringComparer.Ordinal))
            {
                // Ids are compared ordinally, and the loop above orders them ordinally too. For
                // example "0002" runs before "0010", but "10" would run before "9".
                if (applied.Contains(m.Id)) continue;

                // Each migration and its history row commit together, so a migration that throws
                // is not stamped and is tried again on the next start.
                await using var tx = await _db.Database.BeginTransactionAsync(ct);
                if (!fresh)
                {
                    _log?.LogInformation("Data migration: {Id}", m.Id);
                    await m.RunAsync(_db, Dialect, ct);
                    steps.Add(new SchemaStep(SchemaAction.Data, m.Id));
                }
                // Reached on a fresh database as well, which records the migration as applied
                // without running it.
                await StampAsync(m.Id, ct);
                await tx.CommitAsync(ct);
            }

            // Releasing here marks the lock done, so the later disposal is a no-op. On the
            // exception path, the disposal performs the release instead.
            await gate.ReleaseAsync(ct);

            return new SchemaUpgradeReport(fresh, steps, clock.Elapsed);
        }
        catch (Exception ex)
        {
            // The count includes planned DDL steps that may not have run, because Plan adds a step
            // before its SQL executes.
            _log?.LogError(ex, "Schema upgrade failed after {Count} step(s)", steps.Count);
            return new SchemaUpgradeReport(false, steps, clock.Elapsed, ex.Message);
        }
    }

    /// <summary>
    /// Tables that already hold rows. Comparisons against it are case-insensitive:
    /// providers disagree on the case of unquoted identifiers.
    /// </summary>
    private async Task<HashSet<string>> NonEmptyTablesAsync(LiveSchema live, CancellationToken ct)
    {
        // Holds only the names of tables that returned a row or could not be queried.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The snapshot is taken once, up front, before any step has run.
        var conn = _db.Database.GetDbConnection();
        // The connection is opened if needed and left open for the reads that follow.
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);

        foreach (var table in live.Tables)
        {
            try
            {
                await using var cmd = conn.CreateCommand();
                // SQL Server has no LIMIT, so it uses TOP 1. Both forms return at most one row.
                cmd.CommandText = Dialect == SqlDialect.SqlServer
                    ? $"SELECT TOP 1 1 FROM {Id(table)}"
                    : $"SELECT 1 FROM {Id(table)} LIMIT 1";
                // ExecuteScalarAsync returns null when the query yields no row, so a null result
                // means the table is empty.
                if (await cmd.ExecuteScalarAsync(ct) is not null)
                    result.Add(table);
            }
            catch
            {
                // A table that cannot be read is treated as the risky case: assume rows.
                result.Add(table);
            }
        }
        return result;
    }

    /// <summary>
    /// The additive steps that reconcile the live schema with the model: missing tables,
    /// then missing columns, then foreign keys over added columns, then missing indexes.
    /// </summary>
    private IEnumerable<string> Plan(LiveSchema live, List<SchemaStep> steps, Func<string, bool> hasRows)
    {
        var model = _db.Model.GetRelationalModel();
        var tables = model.Tables.ToList();
        // Missing is decided by table name alone, so a model table found under another schema
        // counts as present.
        var missing = tables.Where(x => !live.HasTable(x.Name)).ToList();
        // Tables created in this run get all their columns and foreign keys inside CREATE TABLE,
        // so the column and foreign key passes skip them.
        var created = missing.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var t in Ordered(missing))
        {
            var sql = CreateTable(t);
            steps.Add(new SchemaStep(SchemaAction.Table, t.Name, sql));
            yield return sql;
        }

        // Keys have the form "Table.Column", for example "Orders.StoreId". This lets the later
        // passes tell whether a constraint covers a column added in this run.
        var addedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in tables.Where(x => !created.Contains(x.Name)))
        {
            foreach (var c in t.Columns.Where(col => !live.HasColumn(t.Name, col.Name)))
            {
                addedColumns.Add(t.Name + "." + c.Name);
                var sql = AddColumn(t, c);
                steps.Add(new SchemaStep(SchemaAction.Column, t.Name + "." + c.Name, sql));
                yield return sql;
            }
        }

        // SQLite cannot add a foreign key to an existing table.
        if (Dialect != SqlDialect.Sqlite)
        {
            // A foreign key is only considered when at least one of its columns was added in this
            // run. Foreign keys over columns that already existed are never added here.
            foreach (var t in tables.Where(x => !created.Contains(x.Name)))
            {
                foreach (var fk in t.ForeignKeyConstraints)
                {
                    if (!fk.Columns.Any(col => addedColumns.Contains(t.Name + "." + col.Name)))
                        continue;

                    // The principal table must already exist or be created earlier in this same
                    // plan, or the REFERENCES clause could not resolve.
                    var principal = fk.PrincipalTable.Name;
                    if (!live.HasTable(principal) && !created.Contains(principal))
                        continue;

                    // For example, Orders has rows and gains a NOT NULL StoreId. Every existing
                    // row now holds the placeholder from Literal, which is unlikely to match a
                    // principal key, so the foreign key is skipped. A nullable new column leaves
                    // existing rows NULL, so its foreign key is added.
                    if (hasRows(t.Name) &&
                        fk.Columns.Any(col => !col.IsNullable && addedColumns.Contains(t.Name + "." + col.Name)))
                    {
                        _log?.LogWarning(
                            "Skipping foreign key {Name}: {Table} already has rows and the new column was backfilled with a placeholder.",
                            fk.Name, t.Name);
                        continue;
                    }

                    var sql = AddForeignKey(t, fk);
                    steps.Add(new SchemaStep(SchemaAction.ForeignKey, fk.Name, sql));
                    yield return sql;
                }
            }
        }

        // This pass covers created tables too, because CreateTable emits no indexes. A missing
        // index is found by name only.
        foreach (var t in tables)
        {
            foreach (var ix in t.Indexes.Where(i => !live.HasIndex(i.Name)))
            {
                // Every existing row received the same placeholder in the new column. With two or
                // more rows, a unique index over that column would collide, for example two rows
                // both holding an empty string, so the index is skipped.
                if (ix.IsUnique && hasRows(t.Name) &&
                    ix.Columns.Any(col => addedColumns.Contains(t.Name + "." + col.Name)))
                {
                    _log?.LogWarning(
                        "Skipping unique index {Name}: {Table} already has rows covering a newly added column.",
                        ix.Name, t.Name);
                    continue;
                }

                var sql = CreateIndex(t, ix);
                steps.Add(new SchemaStep(SchemaAction.Index, ix.Name, sql));
                yield return sql;
            }
        }
    }

    /// <summary>
    /// Orders tables so that principal tables come before their dependents. EF Core's model
    /// order is not dependency order, so creation has to be ordered by the foreign keys
    /// before any DDL is produced.
    /// </summary>
    private static List<ITable> Ordered(List<ITable> tables)
    {
        // Only tables being created are in this map. A principal that already exists is not
        // visited, since it needs no ordering.
        var byName = tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ITable>();

        // Depth-first, with each table added after the principals it visits. The done set ensures
        // every table is emitted exactly once, even when foreign keys form a loop.
        void Visit(ITable t, HashSet<string> path)
        {
            if (!done.Add(t.Name)) return;

            foreach (var fk in t.ForeignKeyConstraints)
            {
                var parent = fk.PrincipalTable.Name;
                if (parent.Equals(t.Name, StringComparison.OrdinalIgnoreCase)) continue;
                if (byName.TryGetValue(parent, out var p) && path.Add(parent))
                    Visit(p, path);
            }
            result.Add(t);
        }

        // Each root starts a new path that holds only its own name.
        foreach (var t in tables)
            Visit(t, new HashSet<string> { t.Name });

        return result;
    }

    // === DDL =====================================================================

    private string Id(string name) => _sql.DelimitIdentifier(name);
    /// <summary>
    /// Unlike Id, this includes the table's schema in the quoted name.
    /// </summary>
    private string TableName(ITable t) => _sql.DelimitIdentifier(t.Name, t.Schema);

    private string CreateTable(ITable t)
    {
        var sb = new System.Text.StringBuilder("CREATE TABLE " + TableName(t) + " (");

        // Each column gets its store type and nullability, and a database-generated integer key its
        // identity. No defaults or computed values are emitted.
        var parts = t.Columns.Select(c =>
            $"{Id(c.Name)} {c.StoreType}{Identity(c)} {(c.IsNullable ? "NULL" : "NOT NULL")}").ToList();

        if (t.PrimaryKey is { } pk)
            parts.Add($"CONSTRAINT {Id(pk.Name)} PRIMARY KEY ({Cols(pk.Columns)})");

        // Primary key is deliberately not duplicated as a UNIQUE constraint.
        foreach (var u in t.UniqueConstraints.Where(u => u.Name != t.PrimaryKey?.Name))
            parts.Add($"CONSTRAINT {Id(u.Name)} UNIQUE ({Cols(u.Columns)})");

        // Foreign keys are declared inline, which is why Ordered must put principal tables first.
        foreach (var fk in t.ForeignKeyConstraints)
        {
            parts.Add(
                $"CONSTRAINT {Id(fk.Name)} FOREIGN KEY ({Cols(fk.Columns)}) " +
                $"REFERENCES {TableName(fk.PrincipalTable)} ({Cols(fk.PrincipalColumns)}){OnDelete(fk.OnDeleteAction)}");
        }

        sb.Append(string.Join(", ", parts)).Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Identity generation for an integer primary key that the database generates on add. SQLite
    /// gets none: its INTEGER primary key already numbers new rows.
    /// </summary>
    private string Identity(IColumn c)
    {
        var type = c.ProviderClrType;
        var generated = c.PropertyMappings.Any(m => m.Property.IsPrimaryKey() && m.Property.ValueGenerated == ValueGenerated.OnAdd);
        if (Dialect == SqlDialect.Sqlite || !generated || !(type == typeof(int) || type == typeof(long) || type == typeof(short))) return "";
        return Dialect == SqlDialect.SqlServer ? " IDENTITY(1,1)" : " GENERATED BY DEFAULT AS IDENTITY";
    }

    private string AddColumn(ITable t, IColumn c)
    {
        var decl = Id(c.Name) + " " + c.StoreType;

        // Existing rows get NULL, so no placeholder is needed. SQL Server uses "ADD", the other
        // dialects "ADD COLUMN".
        if (c.IsNullable)
            return $"ALTER TABLE {TableName(t)} ADD {Keyword()}{decl} NULL";

        // A new NOT NULL column needs a value for every existing row, so a harmless
        // per-type placeholder is used.
        var def = Literal(c);

        // SQL Server names the default constraint DF_Table_Column, for example DF_Orders_StoreId.
        // On every dialect the default stays on the column after the rows are filled.
        return Dialect switch
        {
            SqlDialect.SqlServer =>
                $"ALTER TABLE {TableName(t)} ADD {decl} NOT NULL " +
                $"CONSTRAINT {Id("DF_" + t.Name + "_" + c.Name)} DEFAULT {def}",
            SqlDialect.PostgreSql => $"ALTER TABLE {TableName(t)} ADD COLUMN {decl} NOT NULL DEFAULT {def}",
            _ => $"ALTER TABLE {TableName(t)} ADD COLUMN {decl} NOT NULL DEFAULT {def}",
        };
    }

    private string Keyword() => Dialect == SqlDialect.SqlServer ? "" : "COLUMN ";

    private string AddForeignKey(ITable t, IForeignKeyConstraint fk)
    {
        // Only reached for SQL Server and PostgreSQL, because Plan skips this pass on SQLite.
        return $"ALTER TABLE {TableName(t)} ADD CONSTRAINT {Id(fk.Name)} FOREIGN KEY ({Cols(fk.Columns)}) " +
               $"REFERENCES {TableName(fk.PrincipalTable)} ({Cols(fk.PrincipalColumns)}){OnDelete(fk.OnDeleteAction)}";
    }

    private string CreateIndex(ITable t, ITableIndex ix)
    {
        // The model's filter text is appended as raw SQL after WHERE.
        var sql = $"CREATE {(ix.IsUnique ? "UNIQUE " : "")}INDEX {Id(ix.Name)} ON {TableName(t)} ({Cols(ix.Columns)})";
        return string.IsNullOrEmpty(ix.Filter) ? sql : sql + " WHERE " + ix.Filter;
    }

    private string Cols(IEnumerable<IColumn> columns) =>
        string.Join(", ", columns.Select(c => Id(c.Name)));

    /// <summary>
    /// Any action not listed, such as NoAction, emits no clause and leaves the database's default
    /// behaviour.
    /// </summary>
    private static string OnDelete(ReferentialAction a) => a switch
    {
        ReferentialAction.Cascade => " ON DELETE CASCADE",
        ReferentialAction.SetNull => " ON DELETE SET NULL",
        ReferentialAction.Restrict => " ON DELETE RESTRICT",
        ReferentialAction.SetDefault => " ON DELETE SET DEFAULT",
        _ => ""
    };

    /// <summary>
    /// A SQL literal for the column's store type, used only to satisfy a NOT NULL
    /// backfill on existing rows. Values are never meaningful.
    /// </summary>
    private string Literal(IColumn c)
    {
        // Uses the provider CLR type, after any value conversion, with Nullable<T> unwrapped. For
        // example, int? becomes int.
        var type = Nullable.GetUnderlyingType(c.ProviderClrType) ?? c.ProviderClrType;
        // A value type not listed, such as int or decimal, gets its zero default from Activator.
        // Any other reference type falls back to an empty string.
        object value =
            type == typeof(string) ? "" :
            type == typeof(byte[]) ? Array.Empty<byte>() :
            type == typeof(Guid) ? Guid.Empty :
            type == typeof(DateTime) ? new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc) :
            type == typeof(DateTimeOffset) ? new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero) :
            type == typeof(DateOnly) ? new DateOnly(1900, 1, 1) :
            type == typeof(TimeOnly) ? new TimeOnly(0, 0) :
            type == typeof(TimeSpan) ? TimeSpan.Zero :
            type == typeof(bool) ? false :
            type.IsValueType ? Activator.CreateInstance(type)! : "";
        try
        {
            // The column's provider type mapping formats the value, so quoting and literal syntax
            // follow the dialect.
            return c.StoreTypeMapping.GenerateSqlLiteral(value);
        }
        catch
        {
            // Generation can refuse a store type it has no mapping for; NOT NULL only
            // needs *a* value, not a meaningful one.
            return type == typeof(string) ? "''" : "0";
        }
    }

    // === Concurrency and bookkeeping ============================================

    private async Task<UpgradeLock> LockAsync(CancellationToken ct)
    {
        // SQLite applications are expected to start one at a time.
        if (Dialect == SqlDialect.Sqlite) return new UpgradeLock(_db, null, false, _log);

        // Records whether this method opened the connection, so the lock closes only a connection
        // it opened itself.
        var opened = false;
        try
        {
            var conn = _db.Database.GetDbConnection();

            // sp_getapplock works on one connection; pooled connections would each look
            // like a new session.
            if (conn.State != ConnectionState.Open)
            {
                // This opens the context's connection and keeps it open for the commands that
                // follow. A lock owned by the session then stays with that session until it is
                // released.
                await _db.Database.OpenConnectionAsync(ct);
                opened = true;
            }

            if (Dialect == SqlDialect.SqlServer)
            {
                // Waits up to 120000 ms, which is two minutes. A negative result raises an error,
                // and the catch below turns it into an upgrade without the lock.
                await _db.Database.ExecuteSqlRawAsync(
                    "DECLARE @result int;\n" +
                    "EXEC @result = sp_getapplock @Resource = N'TelsaTia.SchemaUpgrade',\n" +
                    "    @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 120000;\n" +
                    "IF @result < 0\n" +
                    "    THROW 50000, 'Timed out waiting for the TelsaTia schema upgrade lock. Another instance is upgrading.', 1;",
                    ct);
                // The release must run on the same session that took the lock, which the open
                // connection ensures.
                return new UpgradeLock(_db, "EXEC sp_releaseapplock @Resource = N'TelsaTia.SchemaUpgrade', @LockOwner = 'Session'", opened, _log);
            }

            // PostgreSQL: advisory lock, released explicitly. Waiting is on the server, so a
            // second writer blocks here rather than erroring.
            await _db.Database.ExecuteSqlRawAsync(
                "SELECT pg_advisory_lock(5747901234567890)", ct);
            // pg_advisory_lock waits with no timeout. The unlock uses the same fixed key, so every
            // instance contends for one lock.
            return new UpgradeLock(_db, "SELECT pg_advisory_unlock(5747901234567890)", opened, _log);
        }
        catch (Exception ex)
        {
            // Never fatal: the upgrade goes on without the lock.
            _log?.LogWarning(ex, "Could not take the schema upgrade lock; continuing without it. This only matters when two servers start at the same moment.");
            // A null release means disposal only closes the connection, and only if this method
            // opened it.
            return new UpgradeLock(_db, null, opened, _log);
        }
    }

    /// <summary>
    /// Wraps the release command and connection cleanup. A null release command means there is
    /// nothing to release on the server.
    /// </summary>
    private sealed class UpgradeLock : IAsyncDisposable
    {
        private readonly DbContext _db;
        private readonly string? _release;
        private readonly bool _close;
        private readonly ILogger? _log;
        /// <summary>
        /// Makes finishing happen once, so an explicit ReleaseAsync followed by DisposeAsync does
        /// not release twice.
        /// </summary>
        private bool _done;

        public UpgradeLock(DbContext db, string? release, bool closeConnection, ILogger? log)
        { _db = db; _release = release; _close = closeConnection; _log = log; }

        public Task ReleaseAsync(CancellationToken ct) => FinishAsync(ct);

        public async ValueTask DisposeAsync() => await FinishAsync(CancellationToken.None);

        private async Task FinishAsync(CancellationToken ct)
        {
            if (_done) return;
            _done = true;
            try
            {
                // A failed release is only logged at debug level, so it never replaces the
                // upgrade's result.
                if (_release is not null)
                    await _db.Database.ExecuteSqlRawAsync(_release, ct);
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "Could not release the schema upgrade lock explicitly.");
            }
            finally
            {
                // The connection is closed even when the release fails, but only if LockAsync
                // opened it.
                if (_close)
                {
                    try { await _db.Database.CloseConnectionAsync(); }
                    catch { /* closing must not mask the result */ }
                }
            }
        }
    }

    /// <summary>Creates the history table if it is not there yet.</summary>
    private async Task EnsureHistoryTableAsync(CancellationToken ct)
    {
        // SQL Server's CREATE TABLE has no IF NOT EXISTS here, so it is guarded with OBJECT_ID.
        // The other dialects use IF NOT EXISTS.
        var sql = Dialect == SqlDialect.SqlServer
            ? $"IF OBJECT_ID(N'{HistoryTable}') IS NULL "
            : "";

        // Item1 is the timestamp type and Item2 the text type. SQLite uses TEXT for both.
        var types = Dialect switch
        {
            SqlDialect.SqlServer => ("datetime2", "nvarchar(180)"),
            SqlDialect.PostgreSql => ("timestamptz", "varchar(180)"),
            _ => ("TEXT", "TEXT"),
        };

        await _db.Database.ExecuteSqlRawAsync(
            $"{sql}CREATE TABLE {(Dialect == SqlDialect.SqlServer ? "" : "IF NOT EXISTS ")}{Id(HistoryTable)} " +
            $"({Id("Id")} {types.Item2} NOT NULL PRIMARY KEY, " +
            $"{Id("AppliedAtUtc")} {types.Item1} NOT NULL, " +
            $"{Id("AppVersion")} {types.Item2} NULL)",
            ct);
    }

    private async Task<HashSet<string>> AppliedAsync(CancellationToken ct)
    {
        // Ordinal comparison matches the ordinal sorting used when the migrations run.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var conn = _db.Database.GetDbConnection();
        // The connection is opened if needed, because this raw command bypasses EF's own
        // connection handling.
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Id("Id")} FROM {Id(HistoryTable)}";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Reads the Id column as a string, one entry per row already recorded.
        while (await r.ReadAsync(ct))
            ids.Add(r.GetString(0));

        return ids;
    }

    private async Task StampAsync(string id, CancellationToken ct)
    {
        var version = typeof(SchemaMigrator).Assembly.GetName().Version?.ToString() ?? "0";
        // The doubled braces produce literal {0}, {1} and {2}, which ExecuteSqlRawAsync binds as
        // parameters. The insert runs on the context's current transaction, so it commits together
        // with the data migration.
        await _db.Database.ExecuteSqlRawAsync(
            $"INSERT INTO {Id(HistoryTable)} ({Id("Id")}, {Id("AppliedAtUtc")}, {Id("AppVersion")}) " +
            $"VALUES ({{0}}, {{1}}, {{2}})",
            new object?[] { id, DateTime.UtcNow, version },
            ct);
    }
}
