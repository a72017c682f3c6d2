/*
 * User roles; ForRole gives Owner everything, Manager less, and any other role cashier rights.
 */
namespace TelsaTia.Domain.Tenancy;

public enum UserRole
{
    Owner,
    Manager,
    Cashier,
}
