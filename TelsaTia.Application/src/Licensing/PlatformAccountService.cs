/*
 * Manages platform operator accounts: sign-in, a one-time owner bootstrap, creation, switching
 * accounts on or off, and password resets. Emails are lower-cased before they are stored or looked
 * up, so each lookup matches regardless of the case that was typed. Each change is saved at once
 * through the shared context.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// Returned by a successful sign-in; it carries the identity only, never the password hash.
/// </summary>
public sealed partial record PlatformSignIn(Guid Id, string Email, string FullName);

public sealed class PlatformAccountService
{
    private readonly IAppDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly IClock _clock;

    public PlatformAccountService(IAppDbContext db, IPasswordHasher hasher, IClock clock)
    {
        _db = db;
        _hasher = hasher;
        _clock = clock;
    }

    public async Task<PlatformSignIn?> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        var u = await _db.PlatformUsers.FirstOrDefaultAsync(x => x.Email == email && x.IsActive, ct);
        // Unknown emails, switched-off accounts and wrong passwords all give the same null, so the
        // caller cannot tell them apart.
        if (u is null || !_hasher.Verify(u.PasswordHash, password)) return null;
        // The last-login time is written only after the password has been verified.
        u.LastLoginAtUtc = _clock.UtcNow;
        await _db.SaveChangesAsync(ct);
        return new PlatformSignIn(u.Id, u.Email, u.FullName);
    }

    public async Task<IReadOnlyList<PlatformUser>> ListAsync(CancellationToken ct = default) =>
        await _db.PlatformUsers.AsNoTracking().OrderBy(u => u.Email).ToListAsync(ct);

    public Task<bool> AnyAsync(CancellationToken ct = default) => _db.PlatformUsers.AnyAsync(ct);

    public async Task<bool> EnsureFirstAsync(string email, string password, string fullName, CancellationToken ct = default)
    {
        // Blank input returns false instead of throwing.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password)) return false;
        // The owner is created only while the table is empty; any later call returns false before
        // the password length is checked.
        if (await _db.PlatformUsers.AnyAsync(ct)) return false;
        if (password.Length < 10) throw new AppException("The first platform password must be at least 10 characters.", 400);
        _db.PlatformUsers.Add(new PlatformUser
        {
            Email = email.Trim().ToLowerInvariant(),
            FullName = string.IsNullOrWhiteSpace(fullName) ? "Platform owner" : fullName.Trim(),
            PasswordHash = _hasher.Hash(password),
            CreatedAtUtc = _clock.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task CreateAsync(string email, string fullName, string password, CancellationToken ct = default)
    {
        email = Guard.Required(email, "Email").ToLowerInvariant();
        if (password.Length < 10) throw new AppException("Password must be at least 10 characters.", 400);
        // The duplicate check runs on the lower-cased email, so case variants of an existing
        // address are rejected.
        if (await _db.PlatformUsers.AnyAsync(u => u.Email == email, ct)) throw new AppException("That email already has access.", 400);
        _db.PlatformUsers.Add(new PlatformUser
        {
            Email = email,
            FullName = Guard.Required(fullName, "Name"),
            PasswordHash = _hasher.Hash(password),
            CreatedAtUtc = _clock.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        var u = await _db.PlatformUsers.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("User");
        // The count is taken before the change. With two active accounts, one may be switched off.
        // With one active account, every switch-off is refused, even when the target is already
        // inactive.
        if (!active && await _db.PlatformUsers.CountAsync(x => x.IsActive, ct) <= 1)
            throw new AppException("This is the last active platform account; it cannot be switched off.", 400);
        u.IsActive = active;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetPasswordAsync(Guid id, string password, CancellationToken ct = default)
    {
        // Length is checked before the lookup, so a short password fails even for an unknown id.
        if (password.Length < 10) throw new AppException("Password must be at least 10 characters.", 400);
        var u = await _db.PlatformUsers.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("User");
        u.PasswordHash = _hasher.Hash(password);
        await _db.SaveChangesAsync(ct);
    }
}
