namespace TelsaTia.Domain.Tenancy;

public enum ReplayScope
{
}
