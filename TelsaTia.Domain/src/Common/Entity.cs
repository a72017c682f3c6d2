/*
 * Base types of the entities: Entity carries the id, TenantEntity the owning tenant, and
 * SyncEntity the change version and soft-delete flag that sync pull reads.
 */
namespace TelsaTia.Domain.Common;

public abstract class Entity
{
    public Guid Id { get; set; } = Guid.NewGuid();
}

public abstract class TenantEntity : Entity
{
    public Guid TenantId { get; set; }
}

/// <summary>A row that is pulled by tills: Version grows with each change, deletes are soft.</summary>
public abstract class SyncEntity : TenantEntity
{
    public long Version { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
