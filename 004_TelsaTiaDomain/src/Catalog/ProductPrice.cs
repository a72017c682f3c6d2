using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

public class ProductPrice : TenantEntity
{
}
