using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Purchasing;

public class Supplier : TenantEntity
{
}
