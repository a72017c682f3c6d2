using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// The regional price rows of the packages. A package with no row in a listed currency gets an
/// unpriced one (0 a month, 0 a year) for the platform owner to fill in.
/// </summary>
public sealed class PriceBook(IAppDbContext db)
{
    public async Task GenerateMissingAsync(IReadOnlyList<string> currencies, CancellationToken ct = default)
    {
        var packages = await db.Packages.AsNoTracking().Select(p => p.Id).ToListAsync(ct);
        var have = (await db.PackagePrices.AsNoTracking().Select(p => new { p.PackageId, p.CurrencyCode }).ToListAsync(ct))
            .Select(p => (p.PackageId, p.CurrencyCode)).ToHashSet();
        foreach (var id in packages)
            foreach (var code in currencies.Select(c => c.ToUpperInvariant()))
                if (!have.Contains((id, code)))
                    db.PackagePrices.Add(new PackagePrice { PackageId = id, CurrencyCode = code });
        await db.SaveChangesAsync(ct);
    }
}
