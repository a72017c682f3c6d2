/*
 * A contract for handing an email to a queue: recipient, subject, HTML and plain-text bodies, a
 * category and an optional tenant id.
 */
namespace TelsaTia.Application.Notifications;

/// <summary>
/// The one way to send email from the system: the caller only queues the message.
/// </summary>
public interface IEmailTransportQueue
{
    void Queue(string toAddress, string toName, string subject, string html, string text,
        string category, Guid? tenantId = null);
}
