using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sync;

public class SyncState : TenantEntity
{
}
