using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Tenancy;

public class DiningTable : TenantEntity
{
}
