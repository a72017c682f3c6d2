using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Fiscal;

public class FiscalOutbox : TenantEntity
{
}
