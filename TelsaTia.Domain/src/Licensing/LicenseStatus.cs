/*
 * Where a licence stands, from trial and active to ending states.
 */
namespace TelsaTia.Domain.Licensing;

public enum LicenseStatus
{
    Trial,
    Active,
    PastDue,
    Suspended,
    Cancelled,
    Expired,
    Lapsed,
}
