/*
 * Names the kinds of schema change a plan entry can perform, and the SQL dialects, whose members
 * match DatabaseProvider by name and order.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelsaTia.Infrastructure.Persistence.Schema;

/// <summary>The kind of schema change a plan entry performs.</summary>
public enum SchemaAction
{
    DatabaseCreated,
    Table,
    Column,
    Index,
    ForeignKey,
    Data,
}

/// <summary>The SQL dialect the schema manager emits for. Mirrors the host's DatabaseProvider.</summary>
public enum SqlDialect
{
    SqlServer,
    PostgreSql,
    Sqlite,
}
