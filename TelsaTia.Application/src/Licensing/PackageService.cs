/*
 * Reads, writes and seeds subscription packages. Lookups use no-tracking queries and return
 * detached packages. SaveAsync either inserts a new package or overwrites a tracked one field by
 * field. EnsureDefaultsAsync adds any default missing by code, saves, and only then calls
 * PriceBook for USD and INR. Codes are stored upper-case, so both code lookups uppercase their
 * input to match.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// The packages a business can be put on, and the defaults we seed them with. Plans are option-set
/// columns rather than linked tables — that is what let one source of truth feed both our packages
/// page and the outside world — but reading them needs a couple of named shapes, and writing them is a
/// copy-most-but-not-all job, so it lives here rather than smeared across endpoints.
/// </summary>
public sealed class PackageService(IAppDbContext db, IClock clock, PriceBook prices)
{
    /// <summary>
    /// The three plans we ship and sell. Plans are data, not code: the operator can change the numbers
    /// in the web admin, and this block only decides what to write when the first deploy has none at all.
    /// Every flag a package can carry is on `Professional`, so a plan switch never has to invent the
    /// availability again.
    /// </summary>
    public static IReadOnlyList<Package> Defaults =>
    [
        new()
        {
            // Defaults is expression-bodied, so each read builds new Package objects, and
            // EnsureDefaultsAsync can stamp and add them without touching another call's copies.
            Code = "STARTER", Name = "Starter", SortOrder = 10, TrialDays = 14,
            Tagline = "One shop, one till, everything you need to sell.",
            PriceMonthly = 2500, PriceYearly = 25000,
            Highlights = "1 branch, 1 till\n3 users\n2,000 products\nOffline selling\nDaily reports\nEmail support",
            Features = (FeatureFlags)68719476769L,
            MaxBranches = 1, MaxTerminals = 1, MaxUsers = 3, MaxProducts = 2_000, MaxSalesPerMonth = 3_000,
            AllowDesktopTill = true,
        },
        new()
        {
            Code = "GROWTH", Name = "Growth", SortOrder = 20, TrialDays = 14,
            Tagline = "A few branches, credit customers and stock moving between them.",
            PriceMonthly = 6500, PriceYearly = 65000,
            Highlights = "3 branches, 6 tills\n15 users\n20,000 products\nStock transfers\nCredit sales and quotations\nLoyalty and promotions\nPriority support",
            Features = (FeatureFlags)104958263331L,
            MaxBranches = 3, MaxTerminals = 6, MaxUsers = 15, MaxProducts = 20_000, MaxSalesPerMonth = 25_000,
            AllowDesktopTill = true,
        },
        new()
        {
            Code = "PRO", Name = "Professional", SortOrder = 30, TrialDays = 14,
            Tagline = "Unlimited branches and tills, every feature switched on.",
            PriceMonthly = 14500, PriceYearly = 145000,
            Highlights = "Unlimited branches, tills and users\nUnlimited products and bills\nEvery feature in the pack\nCommission, kitchen display, appointments\nPhone support",
            Features = unchecked((FeatureFlags)(-1)),
            MaxBranches = 0, MaxTerminals = 0, MaxUsers = 0, MaxProducts = 0, MaxSalesPerMonth = 0,
            AllowDesktopTill = true,
        },
    ];

    /// <summary>
    /// Sorts by SortOrder first, so price only decides between packages that share a sort value.
    /// DefaultForSignUpAsync takes the first entry of this list.
    /// </summary>
    public async Task<IReadOnlyList<Package>> PublicListAsync(CancellationToken ct = default) =>
        await db.Packages.AsNoTracking()
            .Where(p => p.IsActive && p.IsPublic)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.PriceMonthly)    // cheapest tier per sort band first
            .ToListAsync(ct);

    /// <summary>Every package including the hidden ones, for the operator's page.</summary>
    public async Task<IReadOnlyList<Package>> AllAsync(CancellationToken ct = default) =>
        await db.Packages.AsNoTracking().OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync(ct);

    /// <summary>By code — how a sign-up and the marketing site name a plan.</summary>
    public async Task<Package?> ByCodeAsync(string code, CancellationToken ct = default)
    {
        // A null code becomes empty instead of throwing, and " starter " is trimmed and uppercased
        // to "STARTER" to match what SaveAsync writes.
        code = (code ?? "").Trim().ToUpperInvariant();
        return await db.Packages.AsNoTracking().FirstOrDefaultAsync(p => p.Code == code, ct);
    }

    /// <summary>
    /// A plan someone can sign up for. Hidden or switched-off packages are looked up by the operator's
    /// screen ("switch this business back to Basic"), not by a stranger's request.
    /// </summary>
    public async Task<Package?> ForSignUpAsync(string? code, CancellationToken ct = default)
    {
        // Uses the same normalisation as ByCodeAsync, but a code on an inactive or non-public
        // package returns null, just like an unknown code.
        code = (code ?? "").Trim().ToUpperInvariant();
        return await db.Packages.AsNoTracking().FirstOrDefaultAsync(p => p.Code == code && p.IsActive && p.IsPublic, ct);
    }

    /// <summary>
    /// Unlike the code lookups, a missing id throws NotFoundException rather than returning null.
    /// </summary>
    public async Task<Package> GetAsync(Guid id, CancellationToken ct = default) =>
        await db.Packages.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new NotFoundException("Package");

    /// <summary>The plan a sign-up gets when it does not name one — the cheapest we offer.</summary>
    public async Task<Package?> DefaultForSignUpAsync(CancellationToken ct = default) =>
        (await PublicListAsync(ct)).FirstOrDefault();

    /// <summary>
    /// Create or update by <see cref="Package.Code"/>. Code is how everything else names a plan — a
    /// sign-up asks for "BASIC", not for a database id — so it must stay unique and stable, and renaming
    /// one would silently orphan every licence that points at it.
    /// </summary>
    public async Task<Guid> SaveAsync(Package edit, CancellationToken ct = default)
    {
        // The 20-character limit is checked on the uppercased value that is actually stored.
        var code = Guard.Required(edit.Code, "Code").ToUpperInvariant();
        if (code.Length > 20) throw new AppException("Code: 20 characters max.", 400);

        // Loaded with tracking, so SaveChangesAsync picks up the assignments in the update branch.
        var existing = await db.Packages.FirstOrDefaultAsync(p => p.Id == edit.Id, ct);
        // The package itself is excluded, so re-saving under its own code passes. Taking another
        // package's code is rejected with a 400.
        var taken = await db.Packages.AnyAsync(p => p.Code == code && p.Id != edit.Id, ct);
        if (taken) throw new AppException($"Code {code} is already used by another package.", 400);

        // On insert the incoming object itself is added, so apart from Code, Name and CreatedAtUtc
        // its fields are stored as sent. The clamping and currency default below run only on
        // update.
        if (existing is null)
        {
            edit.Code = code;
            edit.Name = Guard.Required(edit.Name, "Name");
            edit.CreatedAtUtc = clock.UtcNow;
            db.Packages.Add(edit);
        }
        else
        {
            // Id and CreatedAtUtc are not copied, so an edit keeps the package's identity and
            // creation time.
            existing.Code = code;
            existing.Name = Guard.Required(edit.Name, "Name");
            existing.Tagline = edit.Tagline;
            existing.Description = edit.Description;
            existing.Highlights = edit.Highlights;
            existing.PriceMonthly = edit.PriceMonthly;
            existing.PriceYearly = edit.PriceYearly;
            // A blank currency falls back to LKR, the currency EnsureDefaultsAsync seeds. Any
            // other value is uppercased, so "usd" is stored as "USD".
            existing.CurrencyCode = string.IsNullOrWhiteSpace(edit.CurrencyCode) ? "LKR" : edit.CurrencyCode.ToUpperInvariant();
            // Negative trial days become 0. A package with 0 trial days makes IssueTrialAsync
            // start the licence Active for one month instead of on trial.
            existing.TrialDays = Math.Max(0, edit.TrialDays);
            existing.Features = edit.Features;
            // Negative limits clamp to 0, so -5 becomes 0. 0 is the value the Professional default
            // carries on every limit.
            existing.MaxBranches = Math.Max(0, edit.MaxBranches);
            existing.MaxTerminals = Math.Max(0, edit.MaxTerminals);
            existing.MaxUsers = Math.Max(0, edit.MaxUsers);
            existing.MaxProducts = Math.Max(0, edit.MaxProducts);
            existing.MaxSalesPerMonth = Math.Max(0, edit.MaxSalesPerMonth);
            existing.AllowDesktopTill = edit.AllowDesktopTill;
            existing.AllowOfflineSelling = edit.AllowOfflineSelling;
            existing.IsPublic = edit.IsPublic;
            existing.IsActive = edit.IsActive;
            existing.SortOrder = edit.SortOrder;
        }
        await db.SaveChangesAsync(ct);
        // Returns the id of whichever entity was saved: the added edit or the tracked existing
        // row.
        return existing is null ? edit.Id : existing.Id;
    }

    /// <summary>
    /// Fill in any default package the database does not have, leaving anything an operator already
    /// tuned alone — so running this on every release is safe. Returns how many it added.
    /// </summary>
    public async Task<int> EnsureDefaultsAsync(CancellationToken ct = default)
    {
        var added = 0;
        foreach (var p in Defaults)
        {
            // Presence is checked by code alone, so an edited or deactivated default is left as it
            // is. If STARTER's code has been changed, a fresh STARTER is added on the next run.
            if (await db.Packages.AnyAsync(x => x.Code == p.Code, ct)) continue;
            // Defaults set no currency, so each seeded package gets LKR and a creation time here.
            p.CurrencyCode = "LKR";
            p.CreatedAtUtc = clock.UtcNow;
            db.Packages.Add(p);
            added++;
        }
        // When nothing was added, neither the save nor the price call runs, and the method returns
        // 0.
        if (added > 0)
        {
            await db.SaveChangesAsync(ct);
            // Runs after the save, so the new packages are already in the database when PriceBook
            // is called for USD and INR.
            await prices.GenerateMissingAsync(["USD", "INR"], ct);
        }
        return added;
    }
}
