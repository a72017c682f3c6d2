namespace TelsaTia.Domain.Tenancy;

public enum Permission
{
}
