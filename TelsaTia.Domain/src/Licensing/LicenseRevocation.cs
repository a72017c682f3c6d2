using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Licensing;

/// <summary>A withdrawn licence, carried to the tills by the change feed.</summary>
public class LicenseRevocation : SyncEntity
{
}
