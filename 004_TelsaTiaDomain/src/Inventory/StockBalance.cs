using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

public class StockBalance : TenantEntity
{
}
