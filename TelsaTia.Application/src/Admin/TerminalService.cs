/*
 * Manages the tills of the current shop through the app database context. It lists them, creates
 * desktop tills, resets their codes, switches them on and off, activates them and records
 * heartbeats. A desktop till gets a random ten-character code; only its SHA-256 hex and a 48-hour
 * expiry are saved, and the dash-formatted plain code is returned once. ActivateAsync normalizes
 * the typed code, hashes it the same way, clears the hash and stamps the activation time, which
 * TouchAsync requires before it records heartbeats. Browser tills skip codes and are activated
 * when created.
 */
using System.Security.Cryptography;
using System.Text;
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>
/// The fixed tills of one shop. A desktop till stays unusable until it has been
/// activated with a one-time code; once activated it proves its identity with
/// an ordinary bearer token from there.
///
/// The code is shown exactly once, is stored only as a hash, and expires.
/// </summary>
public sealed class TerminalService(
    IAppDbContext db,
    ICurrentContext ctx,
    IClock clock,
    Licensing.LicenseService license)
{
    /// <summary>Unambiguous characters only -- no 0/O, 1/I/L.</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Loads branch names into a dictionary in one query, then maps the tills ordered by code, so
    /// no branch is fetched per row.
    /// </summary>
    public async Task<IReadOnlyList<TerminalRow>> ListAsync(CancellationToken ct = default)
    {
        var branches = await db.Branches.AsNoTracking()
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var now = clock.UtcNow;

        var terminals = await db.Terminals.AsNoTracking()
            .OrderBy(t => t.Code).ToListAsync(ct);

        // "?" is shown where a till's branch is not among the loaded branches. AwaitingActivation
        // holds only for an unactivated till whose expiry is still ahead; a null expiry compares
        // false, so browser tills never show as pending.
        return terminals.Select(t => new TerminalRow(
            t.Id,
            branches.GetValueOrDefault(t.BranchId, "?"),
            t.Code, t.Name, t.Kind,
            t.ActivatedAtUtc, t.LastSeenAtUtc, t.LastPushAtUtc,
            t.MachineName, t.AppVersion, t.IsActive,
            AwaitingActivation: t.ActivatedAtUtc is null && t.ActivationExpiresAtUtc > now))
            .ToList();
    }

    public async Task<NewTerminal> CreateDesktopAsync(
        Guid branchId, string name, CancellationToken ct = default)
    {
        // A till is a licensed seat: the code this hands out is what admits the
        // till, so one past the cap is refused here, while there's still the
        // courtesy of saying so.
        await license.RequireHeadroomAsync(LimitKind.Terminals, 1, ct);

        // What this tenant's plan can even do.
        await license.RequireDesktopTillAsync(ct);

        // Checked before any write, so an unknown branch throws NotFoundException and nothing is
        // saved.
        if (!await db.Branches.AnyAsync(b => b.Id == branchId, ct))
            throw new NotFoundException("Branch");

        // Counts the branch's existing desktop tills: with two already, the new till is "T03".
        // Browser tills are numbered on their own.
        var code  = await NextCodeAsync(branchId, ct);
        // Ten characters from the 32-character alphabet give 32^10, about 1.1e15, possible codes.
        var token = RandomCode(10);

        var terminal = new Terminal
        {
            TenantId     = ctx.TenantId,
            BranchId     = branchId,
            Code         = code,
            Name         = string.IsNullOrWhiteSpace(name) ? code : name.Trim(),
            Kind         = TerminalKind.Desktop,
            ActivationCodeHash = Hash(token),
            ActivationExpiresAtUtc = clock.UtcNow.AddHours(48),
        };

        db.Terminals.Add(terminal);
        await db.SaveChangesAsync(ct);

        // 'A3K9Q-2MZ4T': grouped in fives so a person on the phone can read it
        // back and be understood.
        return new NewTerminal(terminal.Id, terminal.Code, Format(token), terminal.ActivationExpiresAtUtc!.Value);
    }

    /// <summary>New code, same till. For a lost one, or a shop that prepared its
    /// tills before it was ready to switch on.</summary>
    public async Task<NewTerminal> ResetActivationAsync(Guid terminalId, CancellationToken ct = default)
    {
        // Unlike ActivateAsync, this lookup keeps query filters, so a till they exclude reads as
        // not found.
        var t = await db.Terminals.FirstOrDefaultAsync(x => x.Id == terminalId, ct)
            ?? throw new NotFoundException("Terminal");

        var token = RandomCode(10);
        t.ActivationCodeHash = Hash(token);
        // A new hash makes any earlier unredeemed code stop matching. With ActivatedAtUtc cleared
        // next, TouchAsync returns false for this till until it is activated again.
        t.ActivationExpiresAtUtc = clock.UtcNow.AddHours(48);
        t.ActivatedAtUtc = null;   // a lost till's old device must not carry on

        await db.SaveChangesAsync(ct);
        return new NewTerminal(t.Id, t.Code, Format(token), t.ActivationExpiresAtUtc.Value);
    }

    public async Task SetActiveAsync(Guid terminalId, bool active, CancellationToken ct = default)
    {
        var t = await db.Terminals.FirstOrDefaultAsync(x => x.Id == terminalId, ct)
            ?? throw new NotFoundException("Terminal");

        // Headroom is checked only when a disabled till is switched on. Disabling a till, or
        // enabling one already active, never consults the licence.
        if (active && !t.IsActive)
            await license.RequireHeadroomAsync(LimitKind.Terminals, 1, ct);

        t.IsActive = active;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Redeems a code. Returns the terminal -- hand it to the normal login
    /// path, which issues it an ordinary bearer token and stamps its device.
    ///
    /// The code is single-use (the hash is cleared) and stops working the
    /// moment the admin retires the till.
    /// </summary>
    public async Task<TerminalActivation> ActivateAsync(ActivateTerminalRequest req, CancellationToken ct = default)
    {
        // Strips dashes and spaces and upper-cases, so " a3k9q-2mz4t" hashes the same as the
        // stored raw token "A3K9Q2MZ4T".
        var hash = Hash(Normalize(req.ActivationCode));
        // Query filters are ignored so the hash alone finds the till, whichever tenant owns it.
        var t = await db.Terminals.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.ActivationCodeHash == hash, ct);

        // One message for "no such code", "used", "expired" and "retired" alike
        // -- the difference leaks nothing useful and helps an attacker nothing.
        if (t is null || !t.IsActive || t.ActivationExpiresAtUtc < clock.UtcNow)
            throw new AppException("Activation code is invalid or has expired.", 401);

        t.ActivationCodeHash = null;    // single use
        t.ActivatedAtUtc = clock.UtcNow;
        t.LastSeenAtUtc = clock.UtcNow;
        t.MachineName = req.MachineName;
        t.AppVersion = req.AppVersion;

        await db.SaveChangesAsync(ct);

        // Tenant and branch are read after the save and handed back with the till for the login
        // path. FirstAsync throws if either row is absent.
        var tenant = await db.Tenants.AsNoTracking().FirstAsync(x => x.Id == t.TenantId, ct);
        var branch = await db.Branches.AsNoTracking().IgnoreQueryFilters()
            .FirstAsync(b => b.Id == t.BranchId, ct);
        return new TerminalActivation(t, tenant, branch);
    }

    /// <summary>The web POS's till for this shop, created on first use. One per
    /// user-and-branch, so the shop sees a till that is really someone's work.
    /// The branch is the user's own; ordinary sign-in guarantees it exists.</summary>
    public async Task<Terminal> EnsureBrowserTerminalAsync(Guid userId, Guid branchId, CancellationToken ct = default)
    {
        // Reuses this user's browser till for the branch, so repeat sign-ins add no rows.
        var t = await db.Terminals.FirstOrDefaultAsync(
            x => x.Kind == TerminalKind.Browser && x.UserId == userId && x.BranchId == branchId, ct);
        if (t is not null) return t;

        // The branch belongs to the tenant query filter, so a stranger's id fails
        // here quietly rather than opening a till in their shop.
        if (!await db.Branches.AnyAsync(b => b.Id == branchId, ct))
            throw new NotFoundException("Branch");

        // The code counts the branch's existing browser tills: with none it is "W01", with nine
        // "W10". The name then becomes "Web POS W01".
        t = new Terminal
        {
            TenantId = ctx.TenantId,
            BranchId = branchId,
            UserId = userId,
            Kind = TerminalKind.Browser,

            // A browser till is ON from the first sign-in, so it never becomes a
            // seat anyone has to be granted. It gets no activation code hash, so
            // a desktop activation code can never land on it.
            Code = "W" + ((await db.Terminals.CountAsync(
                x => x.BranchId == branchId && x.Kind == TerminalKind.Browser, ct)) + 1).ToString("D2"),
            Name = "Web POS",
            ActivatedAtUtc = clock.UtcNow,
        };
        // Code exists only once the initializer has run, hence the second assignment.
        t.Name = "Web POS " + t.Code;

        db.Terminals.Add(t);
        await db.SaveChangesAsync(ct);
        return t;
    }

    /// <summary>One beat: this till is alive. One column write, and a no-op for
    /// an unknown, retired or never-activated till.</summary>
    public async Task<bool> TouchAsync(Guid terminalId, CancellationToken ct = default)
    {
        var t = await db.Terminals.FirstOrDefaultAsync(x => x.Id == terminalId, ct);
        // Requires activation as well as IsActive, so a till after a reset is not recorded; false
        // comes back without any write.
        if (t is null || !t.IsActive || !t.ActivatedAtUtc.HasValue)
            return false;

        t.LastSeenAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        return true;
    }

    private async Task<string> NextCodeAsync(Guid branchId, CancellationToken ct)
    {
        var count = await db.Terminals.CountAsync(
            x => x.BranchId == branchId && x.Kind == TerminalKind.Desktop, ct);
        // D2 pads to two digits, so the fourth till is "T04" and the hundredth-and-first is
        // "T101".
        return "T" + (count + 1).ToString("D2");
    }

    /// <summary>
    /// Each character comes from RandomNumberGenerator.GetInt32, an unbiased cryptographic index
    /// into Alphabet.
    /// </summary>
    private static string RandomCode(int length) =>
        new(Enumerable.Range(0, length)
            .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)])
            .ToArray());

    /// <summary>
    /// Splits after the fifth character, so a ten-character token becomes two groups of five.
    /// </summary>
    private static string Format(string code) => code[..5] + "-" + code[5..];

    /// <summary>
    /// A null code is treated as empty rather than throwing.
    /// </summary>
    private static string Normalize(string code)
        => (code ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Upper-case hex of SHA-256 over UTF-8. Lookups compare these strings exactly, so creating a
    /// code and redeeming it must both go through this method.
    /// </summary>
    private static string Hash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes);
    }
}
