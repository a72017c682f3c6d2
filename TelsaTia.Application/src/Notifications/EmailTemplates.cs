/*
 * Builds subject, HTML and plain-text triples for outgoing mail. Every HTML body passes through
 * Wrap, which places an encoded heading and the caller's body inside a fixed centred card with a
 * footer line. Otp and CriticalAlert compose their own bodies. TenantNotice and Campaign insert
 * caller-supplied HTML unchanged, and Campaign also replaces the default footer with the caller's
 * unsubscribe note.
 */
using System.Net;

namespace TelsaTia.Application.Notifications;

/// <summary>Tiny transactional-email shells. HTML is intentionally minimal —
/// inline styles, table-free — so it survives every client without a templating engine.</summary>
public static class EmailTemplates
{
    /// <summary>
    /// Only the title is HTML-encoded here. bodyHtml and footnote are inserted as raw markup, so
    /// any plain text inside them must be encoded by the caller. The default footer is used only
    /// when footnote is null.
    /// </summary>
    private static string Wrap(string title, string bodyHtml, string? footnote = null) => $"""
        <!doctype html>
        <html><body style="margin:0;padding:0;background:#f4f5f7;font-family:Segoe UI,Arial,sans-serif;">
        <div style="max-width:560px;margin:0 auto;padding:32px 16px;">
          <div style="background:#ffffff;border-radius:8px;padding:32px;">
            <h1 style="font-size:18px;color:#111827;margin:0 0 16px;">{WebUtility.HtmlEncode(title)}</h1>
            <div style="font-size:14px;line-height:1.6;color:#374151;">{bodyHtml}</div>
          </div>
          <p style="font-size:12px;color:#9ca3af;text-align:center;margin-top:16px;">
            {footnote ?? "TelsaTia &middot; this is an automated message"}
          </p>
        </div>
        </body></html>
        """;

    public static (string subject, string html, string text) Otp(string code, int expiryMinutes)
    {
        var subject = $"Your TelsaTia verification code: {code}";
        var html = Wrap("Verify your email", $"""
            <p>Use this code to finish creating your TelsaTia account:</p>
            <p style="font-size:32px;font-weight:700;letter-spacing:4px;color:#111827;margin:24px 0;">{code}</p>
            <p>This code expires in {expiryMinutes} minutes. If you didn't request this, you can ignore this email.</p>
            """);
        var text = $"Your TelsaTia verification code is {code}. It expires in {expiryMinutes} minutes.";
        return (subject, html, text);
    }

    public static (string subject, string html, string text) CriticalAlert(string title, string details, DateTime whenUtc)
    {
        var subject = $"[TelsaTia ALERT] {title}";
        // The "⚠ " prefix becomes part of the title, which Wrap encodes. The subject line is plain
        // text and is left unencoded.
        var html = Wrap($"⚠ {title}", $"""
            <p style="color:#b91c1c;font-weight:600;">This needs your attention.</p>
            <p>{WebUtility.HtmlEncode(details).Replace("\n", "<br/>")}</p>
            <p style="color:#6b7280;">Detected at {whenUtc:yyyy-MM-dd HH:mm} UTC.</p>
            """, "TelsaTia platform alert &middot; sent to the owner address only");
        var text = $"ALERT: {title}\n\n{details}\n\nDetected at {whenUtc:u}.";
        return (subject, html, text);
    }

    /// <summary>Generic tenant transactional notice.</summary>
    public static (string subject, string html, string text) TenantNotice(string subjectLine, string bodyHtml, string plainText)
        => (subjectLine, Wrap(subjectLine, bodyHtml), plainText);

    /// <summary>Plain marketing shell — same chrome, but the caller supplies the unsubscribe line
    /// because marketing mail must always carry one.</summary>
    public static (string subject, string html, string text) Campaign(string subjectLine,
        string bodyHtml, string plainText, string unsubscribeNote)
        => (subjectLine, Wrap(subjectLine, bodyHtml, unsubscribeNote), plainText);
}
