/*
 * A contract for delivering one already-built EmailMessage per call.
 */
using TelsaTia.Domain.Notifications;

namespace TelsaTia.Application.Abstractions;

/// <summary>Sends one prepared message and returns.</summary>
public interface IEmailTransport
{
    Task SendAsync(EmailMessage message, CancellationToken ct = default);
}
