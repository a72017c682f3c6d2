using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Licensing;

public class PlatformUser : TenantEntity
{
}
