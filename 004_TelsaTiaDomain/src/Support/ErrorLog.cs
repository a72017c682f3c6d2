using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Support;

public class ErrorLog : TenantEntity
{
}
