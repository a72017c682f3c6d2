/*
 * Holds SMTP connection and sender settings, plus a switch for requiring a signup code and the
 * address that receives owner alerts. IsConfigured is true only when both the host and the sender
 * address are non-blank.
 */
using System.ComponentModel.DataAnnotations;

namespace TelsaTia.Application.Notifications;

/// <summary>SMTP settings. Mail is only sent when Host+From are set.</summary>
public sealed class EmailOptions
{
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string SmtpUser { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public bool UseStartTls { get; set; } = true;
    /// <summary>Require SignupCode when cloud registration is open — prevents spam-account creation.</summary>
    public bool RequireSignupCode { get; set; } = true;
    /// <summary>
    /// With this non-blank default, IsConfigured in practice depends on SmtpHost alone unless
    /// FromAddress is set to blank.
    /// </summary>
    public string FromAddress { get; set; } = "no-reply@telsatia.local";
    public string FromName { get; set; } = "TelsaTia";
    /// <summary>Where platform alerts go.</summary>
    public string? OwnerAlertEmail { get; set; }
    public bool IsConfigured => !string.IsNullOrWhiteSpace(SmtpHost) && !string.IsNullOrWhiteSpace(FromAddress);
}
