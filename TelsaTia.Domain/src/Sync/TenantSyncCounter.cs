using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sync;

/// <summary>The last Version handed out to the tenant's sync rows.</summary>
public class TenantSyncCounter : TenantEntity
{
    public long Value { get; set; }
}
