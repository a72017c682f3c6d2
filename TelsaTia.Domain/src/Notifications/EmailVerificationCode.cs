/*
 * Holds one verification code as a hash only, together with its attempt count and its created,
 * expiry, verified and last-sent times. Checks on the code can read these times and counts.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Notifications;

/// <summary>
/// A short-lived 6-digit OTP a person can ask for to prove they own an email
/// address before it's used as identity — self-register, password reset, or
/// changing the address on an account. Stored as a hash, never the code itself.
/// Per-email only (no tenant), matching <see cref="EmailMessage"/> above.
/// </summary>
public sealed class EmailVerificationCode : Entity
{
    public string Email { get; set; } = "";
    public string CodeHash { get; set; } = "";
    public int Attempts { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? VerifiedAtUtc { get; set; }
    public DateTime LastSentAtUtc { get; set; }
}
