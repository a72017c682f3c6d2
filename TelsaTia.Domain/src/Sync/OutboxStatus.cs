/*
 * Outbox message states; Pending is zero, matching OutboxMessage's initial Status.
 */
namespace TelsaTia.Domain.Sync;

public enum OutboxStatus
{
    Pending,
    Sent,
    Rejected,
}
