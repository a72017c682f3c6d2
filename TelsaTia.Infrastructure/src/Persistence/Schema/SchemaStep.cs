namespace TelsaTia.Infrastructure.Persistence.Schema;

/// <summary>One recorded schema step — what was created, changed, backfilled, or dropped.</summary>
public sealed record SchemaStep(SchemaAction Action, string Target, string? Sql = null);
