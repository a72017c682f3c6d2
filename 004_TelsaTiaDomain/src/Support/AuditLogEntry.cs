using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Support;

public class AuditLogEntry : TenantEntity
{
}
