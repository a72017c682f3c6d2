/*
 * Licence billing period; Year is another name for Yearly.
 */
namespace TelsaTia.Domain.Licensing;

public enum BillingPeriod
{
    Trial,
    Monthly,
    Yearly,
    Lifetime,
    Year = Yearly,
}
