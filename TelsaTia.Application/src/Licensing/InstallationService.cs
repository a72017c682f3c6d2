/*
 * Keeps one installation record that holds the identifier shown for licence requests and a
 * last-seen time used to spot clocks moved backwards. GetAsync reads the first record, or creates
 * and saves one, so ClockLooksRightAsync and LicenseKeyService work on the same row.
 */
using System.Security.Cryptography;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary> The installation's stable licence-request identifier, created on first ask and never changed. </summary>
public sealed class InstallationService(IAppDbContext db, IClock clock)
{
    public async Task<InstallationInfo> GetAsync(CancellationToken ct = default)
    {
        var info = await db.InstallationInfos.FirstOrDefaultAsync(ct);
        if (info is not null) return info;
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no 0/O/1/I — read aloud reliably
        // The alphabet has 32 characters, so byte % 32 spreads the 256 byte values evenly. The ID
        // becomes INST-XXXX-XXXX- followed by two alphabet characters and two uppercase hex
        // digits.
        char[] b = [.. RandomNumberGenerator.GetBytes(10).Select(x => chars[x % chars.Length])];
        info = new InstallationInfo { InstallationId = $"INST-{new string(b, 0, 4)}-{new string(b, 4, 4)}-{new string(b, 8, 2)}" +
                                                       Guid.NewGuid().ToString("N")[..2].ToUpperInvariant(), CreatedAtUtc = clock.UtcNow, LastSeenUtc = clock.UtcNow };
        db.InstallationInfos.Add(info);
        await db.SaveChangesAsync(ct);
        return info;
    }

    /// <summary> The anti-cheat guard: a clock set more than a day BACK from the last time seen is a strong warning of clock tampering. Returns
    /// false when the clock looks wrong (clock moved backwards); otherwise refreshes the high-water mark. </summary>
    public async Task<bool> ClockLooksRightAsync(CancellationToken ct = default)
    {
        var info = await GetAsync(ct);
        DateTime now = clock.UtcNow;
        if (now < info.LastSeenUtc.AddDays(-1)) return false;
        // A failed check leaves LastSeenUtc untouched. Otherwise the time only moves forward, and
        // only after more than 10 minutes, to limit writes: with a last-seen time of 12:00, a
        // check at 12:05 saves nothing and a check at 12:11 stores 12:11.
        if (now > info.LastSeenUtc.AddMinutes(10)) { info.LastSeenUtc = now; await db.SaveChangesAsync(ct); }
        return true;
    }
}
