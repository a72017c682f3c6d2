/*
 * Emails an alert through EmailQueue to OwnerAlertEmail when that address is set. It builds the
 * alert template stamped with the current clock time, stages the message, and saves the context.
 * When no address is set, it returns without queuing or saving anything.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Notifications;

namespace TelsaTia.Application.Notifications;

/// <summary>Emails the platform owner about things that need a human before something breaks.</summary>
public sealed class CriticalAlertService
{
    private readonly IAppDbContext _db;
    private readonly EmailQueue _mail;
    private readonly IClock _clock;
    private readonly EmailOptions _options;

    public CriticalAlertService(IAppDbContext db, EmailQueue mail, IClock clock, EmailOptions options)
    {
        _db = db;
        _mail = mail;
        _clock = clock;
        _options = options;
    }

    public async System.Threading.Tasks.Task RaiseAsync(string title, string details, CancellationToken ct = default)
    {
        var to = _options.OwnerAlertEmail;
        if (string.IsNullOrWhiteSpace(to)) return;          // no owner address configured → nothing to page

        var now = _clock.UtcNow;
        var (subject, html, text) = EmailTemplates.CriticalAlert(title, details, now);
        _mail.Queue(to, "TelsaTia owner", subject, html, text, "alert");
        // This save also commits any other changes still pending in the shared context.
        await _db.SaveChangesAsync(ct);
    }
}
