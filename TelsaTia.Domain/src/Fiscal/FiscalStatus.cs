/*
 * Where an outbox row stands on its way to the authority.
 */
namespace TelsaTia.Domain.Fiscal;

public enum FiscalStatus
{
    Pending,
    Captured,
    Submitting,
    Awaiting,
    Accepted,
    Rejected,
    Blocked,
}
