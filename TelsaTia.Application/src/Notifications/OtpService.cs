/*
 * Issues and checks six-digit email verification codes, which are stored only as hashes in
 * EmailVerificationCodes. RequestAsync finds the newest unverified row for the address and refuses
 * if it was sent less than 45 seconds ago. Otherwise it either puts a fresh code on that row, if
 * it is still live, or adds a new row, and queues the mail before saving. VerifyAsync checks that
 * same newest unverified row, counts every try, and stamps VerifiedAtUtc on success.
 * WasRecentlyVerifiedAsync then looks for such a stamp made within the last hour.
 */
using System.Security.Cryptography;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Notifications;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Notifications;

/// <summary>Email address ownership check before a cloud account is created — stops throwaway and
/// typo-squatted addresses from being a spam vector. Codes are stored as hashes; attempts are capped
/// and codes expire quickly so a 6-digit code can't be brute-forced.</summary>
public sealed class OtpService
{
    private readonly IAppDbContext _db;
    private readonly IEmailTransportQueue _mail;
    private readonly IPasswordHasher _hasher;
    private readonly IClock _clock;
    /// <summary>
    /// Ten minutes; RequestAsync also passes this value to the mail template, so the email states
    /// the same lifetime.
    /// </summary>
    private static readonly TimeSpan Expiry = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(45);
    private const int MaxAttempts = 5;

    public OtpService(IAppDbContext db, IEmailTransportQueue mail, IPasswordHasher hasher, IClock clock)
    {
        _db = db;
        _mail = mail;
        _hasher = hasher;
        _clock = clock;
    }

    /// <summary>Generates and emails a code. Rate-limited per address (one fresh code per cooldown).</summary>
    public async System.Threading.Tasks.Task<bool> RequestAsync(string email, CancellationToken ct = default)
    {
        email = email.Trim().ToLowerInvariant();

        var latest = await _db.EmailVerificationCodes
            .Where(c => c.Email == email && c.VerifiedAtUtc == null)
            .OrderByDescending(c => c.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);

        // The cooldown runs from LastSentAtUtc, not from creation. A request 30 seconds after the
        // last send returns false and queues nothing, whether or not that code has expired.
        if (latest is not null && _clock.UtcNow - latest.LastSentAtUtc < ResendCooldown)
            return false;

        var code = RandomCode();
        var now = _clock.UtcNow;
        // An expired row is left untouched and a new row is added. Because lookups take the newest
        // row by CreatedAtUtc, the old row is no longer consulted.
        if (latest is not null && latest.ExpiresAtUtc > now)
        {
            // Reuse the open code: resend resets the attempt counter but keeps one live code.
            latest.CodeHash = _hasher.Hash(code);
            latest.LastSentAtUtc = now;
            latest.ExpiresAtUtc = now + Expiry;
            latest.Attempts = 0;
        }
        else
        {
            _db.EmailVerificationCodes.Add(new EmailVerificationCode
            {
                Email = email,
                CodeHash = _hasher.Hash(code),
                CreatedAtUtc = now,
                ExpiresAtUtc = now + Expiry,
                LastSentAtUtc = now
            });
        }

        var (subject, html, text) = EmailTemplates.Otp(code, (int)Expiry.TotalMinutes);
        _mail.Queue(email, null, subject, html, text, "otp");
        // The save comes after queueing, so a queue that stages rows in this context, as
        // EmailQueue does, commits the mail and the code change together.
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>True when the code matches and hasn't expired / been exhausted.</summary>
    public async System.Threading.Tasks.Task<bool> VerifyAsync(string email, string code, CancellationToken ct = default)
    {
        email = email.Trim().ToLowerInvariant();
        var row = await _db.EmailVerificationCodes
            .Where(c => c.Email == email && c.VerifiedAtUtc == null)
            .OrderByDescending(c => c.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);
        if (row is null) return false;

        // Rejected tries here are not counted. After 5 wrong tries the row stays locked until a
        // resend within its lifetime resets Attempts, or until it expires and a new request adds a
        // fresh row.
        if (row.Attempts >= MaxAttempts || row.ExpiresAtUtc < _clock.UtcNow)
            return false;

        // The count rises before the comparison, so a correct guess also uses up an attempt. A
        // wrong guess is saved so that the count persists.
        row.Attempts++;
        if (!_hasher.Verify(row.CodeHash, code.Trim()))
        {
            await _db.SaveChangesAsync(ct);
            return false;
        }

        // Once stamped, the row drops out of the "newest unverified" lookups, and the next request
        // starts a new row.
        row.VerifiedAtUtc = _clock.UtcNow;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>True if this address has a code verified within the last hour.</summary>
    public async System.Threading.Tasks.Task<bool> WasRecentlyVerifiedAsync(string email, CancellationToken ct = default)
    {
        email = email.Trim().ToLowerInvariant();
        var cutoff = _clock.UtcNow.AddHours(-1);
        return await _db.EmailVerificationCodes
            .AnyAsync(c => c.Email == email && c.VerifiedAtUtc != null && c.VerifiedAtUtc >= cutoff, ct);
    }

    /// <summary>
    /// The upper bound of GetInt32 is exclusive, so values run from 0 to 999999. "D6" left-pads
    /// with zeros, so 42 becomes "000042".
    /// </summary>
    private static string RandomCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}
