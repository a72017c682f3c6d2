using System.Text.Json;

namespace TelsaTia.Contracts;

/// <summary>One changed row in the pull feed: its type, id, version, delete flag and JSON body.</summary>
public sealed record ChangeRecord(string Type, Guid Id, long Version, bool IsDeleted, JsonElement Data);
