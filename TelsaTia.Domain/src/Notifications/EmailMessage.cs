/*
 * Describes one outbound email as a queue row. It starts as Queued, and Attempts, LastError,
 * NextAttemptUtc and SentAtUtc hold the sending state that a sender updates between tries.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Notifications;

/// <summary>
/// One outbound email, recorded before any attempt to send it so a mail-service
/// outage never loses the message — a background worker drains rows that were
/// queued but never sent. Platform-level: <see cref="TenantId"/> is filled only
/// when the recipient is an end-user of a specific tenant.
/// </summary>
public sealed class EmailMessage : Entity
{
    // Null = platform-wide (LicensingAuth, admins). Filled = a specific end customer.
    public Guid? TenantId { get; set; }
    // Matches the template identifiers the web's registry already defines
    // (after-sale-review, marketing-promotion, appointment-reminder, welcome).
    public string Category { get; set; } = "system";
    public string ToAddress { get; set; } = "";
    public string? ToName { get; set; }
    public string Subject { get; set; } = "";
    public string HtmlBody { get; set; } = "";
    public string? TextBody { get; set; }
    public EmailStatus Status { get; set; } = EmailStatus.Queued;
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// This time is not nullable, so every row carries a time for its next try. SentAtUtc stays
    /// null until the message goes out.
    /// </summary>
    public DateTime NextAttemptUtc { get; set; }
    public DateTime? SentAtUtc { get; set; }
}
