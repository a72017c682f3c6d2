using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

public class CashMovement : TenantEntity
{
}
