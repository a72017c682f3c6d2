/*
 * Sends one e-mail per call over SMTP through MailKit. It first checks that the options are
 * configured, then builds a MIME message from the EmailMessage. It opens a fresh connection,
 * authenticates only when a user name is set, sends, and disconnects. Calls share only the
 * injected options, so each send stands alone.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Notifications;
using TelsaTia.Domain.Notifications;

namespace TelsaTia.Infrastructure.Notifications;

/// <summary>Real e-mail over SMTP. No SMTP host configured → refuses with a clear message instead of pretending (no silent failures).</summary>
public sealed class SmtpEmailTransport(EmailOptions options) : IEmailTransport
{
    public async Task SendAsync(EmailMessage message, CancellationToken ct = default)
    {
        if (!options.IsConfigured)
        {
            throw new InvalidOperationException("Email:SmtpHost is not configured - see docs/MANUAL-SETUP.md.");
        }

        var mime = new MimeKit.MimeMessage();
        mime.From.Add(new MimeKit.MailboxAddress(options.FromName, options.FromAddress));
        mime.To.Add(string.IsNullOrWhiteSpace(message.ToName)
            ? MimeKit.MailboxAddress.Parse(message.ToAddress)
            : new MimeKit.MailboxAddress(message.ToName, message.ToAddress));
        mime.Subject = message.Subject;
        mime.Body = new MimeKit.BodyBuilder
        {
            HtmlBody = message.HtmlBody,
            TextBody = message.TextBody ?? StripHtml(message.HtmlBody),
        }.ToMessageBody();

        using var client = new MailKit.Net.Smtp.SmtpClient();
        // Auto lets MailKit pick the security mode from the port: SSL on 465, otherwise STARTTLS
        // when the server offers it.
        var secure = options.UseStartTls ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.Auto;
        await client.ConnectAsync(options.SmtpHost, options.SmtpPort, secure, ct);
        // An unset user means the server is used without logging in.
        if (!string.IsNullOrWhiteSpace(options.SmtpUser))
            await client.AuthenticateAsync(options.SmtpUser, options.SmtpPassword, ct);

        await client.SendAsync(mime, ct);
        await client.DisconnectAsync(quit: true, ct);
    }

    /// <summary>
    /// Each tag becomes a space and only the ends are trimmed, so
    /// "&lt;p&gt;Hi&lt;/p&gt;&lt;b&gt;there&lt;/b&gt;" becomes "Hi  there". The lazy match stops at
    /// the first "&gt;" and does not span line breaks.
    /// </summary>
    private static string StripHtml(string html) =>
        System.Text.RegularExpressions.Regex.Replace(html, "<.*?>", " ").Trim();
}
