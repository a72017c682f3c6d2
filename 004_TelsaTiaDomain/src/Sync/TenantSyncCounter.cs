using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sync;

public class TenantSyncCounter : TenantEntity
{
}
