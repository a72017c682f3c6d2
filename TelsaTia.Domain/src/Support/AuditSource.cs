/*
 * Where an audited action was recorded: cloud, store or client.
 */
namespace TelsaTia.Domain.Support;

public enum AuditSource
{
    Cloud,
    Store,
    Client,
}
