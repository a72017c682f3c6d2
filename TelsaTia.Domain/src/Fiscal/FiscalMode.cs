/*
 * Sales mode of the fiscal settings, stamped on each outbox row.
 */
namespace TelsaTia.Domain.Fiscal;

public enum FiscalMode
{
    Off,
    Live,
}
