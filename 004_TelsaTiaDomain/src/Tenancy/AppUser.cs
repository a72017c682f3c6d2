using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

public class AppUser : TenantEntity
{
}
