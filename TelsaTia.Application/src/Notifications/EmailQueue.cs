/*
 * Records outgoing mail as EmailMessage rows in the shared database context instead of sending it.
 * Queue only stages the row, so it is committed by the caller's next SaveChangesAsync together
 * with whatever else that caller changed. QueueAndSaveAsync stages the row and commits it in one
 * call.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Notifications;

namespace TelsaTia.Application.Notifications;

/// <summary>Enqueues an email as an <see cref="EmailMessage"/> row, so the request path never
/// waits on mail and a provider outage can't fail it.</summary>
public sealed class EmailQueue : IEmailTransportQueue
{
    private readonly IAppDbContext _db;
    private readonly IClock _clock;

    public EmailQueue(IAppDbContext db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    public void Queue(string toAddress, string? toName, string subject, string? html, string? text,
        string category, Guid? tenantId = null)
    {
        // NextAttemptUtc equals the creation time, so the row is due at once. Only the address is
        // trimmed; the name, subject and bodies are stored exactly as given.
        _db.EmailMessages.Add(new EmailMessage
        {
            TenantId = tenantId,
            Category = category,
            ToAddress = toAddress.Trim(),
            ToName = toName,
            Subject = subject,
            HtmlBody = html,
            TextBody = text,
            CreatedAtUtc = _clock.UtcNow,
            NextAttemptUtc = _clock.UtcNow
        });
    }

    public async System.Threading.Tasks.Task QueueAndSaveAsync(string toAddress, string? toName, string subject,
        string? html, string? text, string category, Guid? tenantId = null,
        CancellationToken ct = default)
    {
        Queue(toAddress, toName, subject, html, text, category, tenantId);
        // This commits every pending change in the context, not just the message staged above.
        await _db.SaveChangesAsync(ct);
    }
}
