using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Infrastructure.Persistence.Schema;

/// <summary>
/// A snapshot of which tables, columns and indexes already exist.
/// </summary>
/// <remarks>
/// It is a snapshot, not a live view: it reflects the database as it was when it was read.
/// </remarks>
public sealed class LiveSchema
{
    /// <summary>
    /// Maps each table name to its column names; both lookups ignore case, so HasColumn("sales",
    /// "TOTAL") matches a table Sales with a column Total.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _columns =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index names are kept flat rather than per table, so same-named indexes on two tables count
    /// once.
    /// </summary>
    private readonly HashSet<string> _indexes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// On SQL Server and PostgreSQL a table appears here only once a column row for it is read; on
    /// SQLite every listed table is added even if its column set is empty.
    /// </summary>
    public IReadOnlyCollection<string> Tables => _columns.Keys;

    public bool HasTable(string table) => _columns.ContainsKey(table);

    public bool HasColumn(string table, string column)
        => _columns.TryGetValue(table, out var cols) && cols.Contains(column);

    public bool HasIndex(string name) => _indexes.Contains(name);

    public static async Task<LiveSchema> ReadAsync(DbContext db, SqlDialect dialect, CancellationToken ct = default)
    {
        var s = new LiveSchema();
        var conn = db.Database.GetDbConnection();
        // An already-open connection is used as it is.
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);

        if (dialect == SqlDialect.Sqlite)
        {
            foreach (var t in await ReadListAsync(conn,
                "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';", ct))
            {
                var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in await ReadListAsync(conn,
                    $"SELECT name FROM pragma_table_info('{t.Replace("'", "''")}');", ct))
                    cols.Add(c);
                s._columns[t] = cols;
            }
            foreach (var i in await ReadListAsync(conn,
                "SELECT name FROM sqlite_master WHERE type='index' AND name IS NOT NULL;", ct))
                s._indexes.Add(i);
            return s;
        }

        // SQL Server and PostgreSQL both expose columns through information_schema; indexes
        // are read from sys.indexes and pg_indexes respectively.
        var tablesAndColumns = dialect == SqlDialect.SqlServer
            ? "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = SCHEMA_NAME()"
            : "SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = current_schema()";

        // The query returns one row per column, so table entries are built up row by row.
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = tablesAndColumns;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var table = r.GetString(0);
                // A table's set is created on its first column row and reused for the rest.
                if (!s._columns.TryGetValue(table, out var cols))
                    s._columns[table] = cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                cols.Add(r.GetString(1));
            }
        }

        // sys.indexes also holds unnamed rows for heaps, which the null filter drops; the join to
        // sys.tables keeps only indexes on user tables in the current schema.
        var indexes = dialect == SqlDialect.SqlServer
            ? "SELECT i.name FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id "
              + "WHERE i.name IS NOT NULL AND SCHEMA_NAME(t.schema_id) = SCHEMA_NAME()"
            : "SELECT indexname FROM pg_indexes WHERE schemaname = current_schema()";

        foreach (var i in await ReadListAsync(conn, indexes, ct))
            s._indexes.Add(i);

        return s;
    }

    /// <summary>
    /// Returns the first column of each row as a string, skipping database nulls; GetString throws
    /// if that column is not a string.
    /// </summary>
    private static async Task<List<string>> ReadListAsync(DbConnection conn, string sql, CancellationToken ct)
    {
        var list = new List<string>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            if (!await r.IsDBNullAsync(0, ct)) list.Add(r.GetString(0));
        return list;
    }
}
