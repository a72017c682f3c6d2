/*
 * Delivery state of an email: queued, sent or failed.
 */
namespace TelsaTia.Domain.Notifications;

public enum EmailStatus
{
    Queued,
    Sent,
    Failed,
}
