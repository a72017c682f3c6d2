/*
 * Registers a business and signs its staff in. RegisterAsync validates the request and resolves a
 * sign-up package, then saves the tenant before adding its branch, owner, units, taxes, trial
 * licence and expense categories in a second save. LoginAsync and PinLoginAsync share
 * LoginAttempts, keyed per email or per user. Each checks the lock first, records a failure on a
 * bad secret and clears the count only on full success.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Licensing;
using TelsaTia.Application.Masters;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

public sealed record SignedInUser(Guid UserId, Guid TenantId, string FullName, string Email,
    UserRole Role, Guid? BranchId);

public sealed class AccountService
{
    IAppDbContext db;
    IPasswordHasher hasher;
    IClock clock;
    PackageService packages;
    LicenseIssuer licenses;

    public AccountService(IAppDbContext db, IPasswordHasher hasher, IClock clock,
        PackageService packages, LicenseIssuer licenses, LoginAttempts attempts)
    {
        this.db = db;
        this.hasher = hasher;
        this.clock = clock;
        this.packages = packages;
        this.licenses = licenses;
        this.attempts = attempts;
    }

    /// <summary>
    /// Creates a tenant (company), its main branch and owner with default tax and units, and issues
    /// its trial on the chosen package, or on the default one when none is chosen.
    /// </summary>
    public async Task<SignedInUser> RegisterAsync(RegisterTenantRequest r, CancellationToken ct = default)
    {
        var email = Guard.Required(r.Email, "Email").ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(r.Password) || r.Password.Length < 8)
            throw new AppException("Password must be at least 8 characters.");

        // Checks across every tenant, including rows the query filters would hide, so an email can
        // belong to only one account anywhere.
        var taken = await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Email == email, ct);
        if (taken) throw new AppException("That email is already registered.");

        var tenant = new Tenant
        {
            Name = Guard.Required(r.CompanyName, "Company name"),
            Pack = r.Pack,
            Features = IndustryPresets.For(r.Pack),
            // A bad value is ignored rather than stored; the tenant keeps the LKR default in its
            // place.
            CurrencyCode = Currencies.IsKnown(r.CurrencyCode) ? r.CurrencyCode.Trim().ToUpperInvariant() : "LKR",
            TaxNo = SettingsService.CleanTaxNo(r.TaxNo),
            CreatedAtUtc = clock.UtcNow
        };
        var branch = new Branch { TenantId = tenant.Id, Code = "MAIN",
            Name = string.IsNullOrWhiteSpace(r.BranchName) ? "Main branch" : r.BranchName!.Trim() };
        var owner = new AppUser
        {
            TenantId = tenant.Id, Email = email, FullName = Guard.Required(r.OwnerName, "Your name"),
            PasswordHash = hasher.Hash(r.Password), Role = UserRole.Owner
        };

        Package? package = null;
        // A code that matches no package on sale leaves package null, and sign-up falls back to
        // the default. All of this runs before anything is added, so a failure here stores
        // nothing.
        if (r.PackageCode is { Length: > 0 } packageCode)
            package = await packages.ForSignUpAsync(packageCode, ct);
        package ??= await packages.DefaultForSignUpAsync(ct)
            ?? throw new AppException("No plans are on sale at the moment. Please contact us.");

        // The tenant and its sync counter, starting at zero, are written in their own save
        // before the dependent rows are added, and commit only together with them.
        await using var tx = await db.BeginTransactionAsync(ct);
        db.Tenants.Add(tenant);
        db.TenantSyncCounters.Add(new TenantSyncCounter { TenantId = tenant.Id, Value = 0 });
        await db.SaveChangesAsync(ct);

        // Everything below belongs to a real company, so it carries the tenant.
        db.Branches.Add(branch);
        db.Users.Add(owner);
        foreach (var (code, name, decimals, places) in UnitService.Defaults)
            db.Units.Add(new Domain.Catalog.UnitOfMeasure { TenantId = tenant.Id,
                Code = code, Name = name, AllowDecimal = decimals, DecimalPlaces = places });
        db.Taxes.Add(new Domain.Catalog.Tax { TenantId = tenant.Id, Code = "EXEMPT", Name = "Exempt / zero rated", Rate = 0 });
        db.Taxes.Add(new Domain.Catalog.Tax { TenantId = tenant.Id, Code = "VAT", Name = "VAT (confirm current rate)",
            Rate = 18m, IsDefault = true });
        await licenses.IssueTrialAsync(tenant.Id, package, ct);

        // order += 10 yields the new value, so categories get SortOrder 10, 20, 30 and so on, in
        // the Defaults order.
        var order = 0;
        foreach (var name in ExpenseCategoryService.Defaults)
            db.ExpenseCategories.Add(new Domain.Sales.ExpenseCategory { TenantId = tenant.Id,
                Name = name, SortOrder = order += 10 });

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // The owner is given no branch, so the returned BranchId is null.
        return new SignedInUser(owner.Id, tenant.Id, owner.FullName, owner.Email, owner.Role, null);
    }

    LoginAttempts attempts;

    /// <summary>Sign in with email + password. Returns null on no match so the caller can say a
    /// single, generic thing (we never confirm which half was wrong).</summary>
    public async Task<SignedInUser?> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // A null email becomes empty and is normalized as at sign-up. The key prefix keeps
        // password counts apart from PIN counts in the same lockout store.
        email = (email ?? "").Trim().ToLowerInvariant();
        var key = "pw:" + email;
        await attempts.ThrowIfLockedAsync(key, clock.UtcNow, ct);

        // Ignores query filters so the lookup spans every tenant, then excludes deleted and
        // inactive users by hand.
        var u = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Email == email && !x.IsDeleted && x.IsActive, ct);
        // An unknown email, a user without a password hash and a wrong password each count as one
        // failure and give the same null.
        if (u?.PasswordHash is null || !hasher.Verify(u.PasswordHash, password ?? ""))
        {
            await attempts.FailedAsync(key, clock.UtcNow, ct);
            return null;
        }

        // A correct password for an inactive tenant returns null without recording a failure or
        // clearing the count.
        var tenantActive = await db.Tenants.AnyAsync(t => t.Id == u.TenantId && t.IsActive, ct);
        if (tenantActive) await attempts.SucceededAsync(key, ct);
        return tenantActive ? new SignedInUser(u.Id, u.TenantId, u.FullName, u.Email, u.Role, u.BranchId) : null;
    }

    /// <summary>Fast PIN sign-in at the till. Failed PIN attempts are counted against the user;
    /// a user tied to another branch is refused.</summary>
    public async Task<SignedInUser?> PinLoginAsync(Guid userId, string pin, Guid branchId,
        CancellationToken ct = default)
    {
        var key = "pin:" + userId;
        await attempts.ThrowIfLockedAsync(key, clock.UtcNow, ct);

        // Unlike password sign-in, the default query filters stay on here.
        var u = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == userId && x.IsActive, ct);
        if (u?.PinHash is null || !hasher.Verify(u.PinHash, pin ?? ""))
        {
            await attempts.FailedAsync(key, clock.UtcNow, ct);
            return null;
        }
        // A user tied to a branch may only sign in at that branch, while users with no branch may
        // use any. This refusal neither counts a failure nor clears earlier ones.
        if (u.BranchId is not null && u.BranchId != branchId) return null;

        await attempts.SucceededAsync(key, ct);
        return new SignedInUser(u.Id, u.TenantId, u.FullName, u.Email, u.Role, u.BranchId);
    }
}
