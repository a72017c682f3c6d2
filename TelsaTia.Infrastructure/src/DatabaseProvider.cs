namespace TelsaTia.Infrastructure;

/// <summary>The shipped database providers.</summary>
public enum DatabaseProvider
{
    /// <summary>Microsoft SQL Server.</summary>
    SqlServer,
    /// <summary>PostgreSQL.</summary>
    PostgreSql,
    /// <summary>SQLite — the embedded till provider.</summary>
    Sqlite,
}
