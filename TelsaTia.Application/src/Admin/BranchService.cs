/*
 * Manages a tenant's outlets through IAppDbContext: listing and adding them, pinning each to a map
 * position and attaching dining tables. New branches and tables take their tenant from
 * ICurrentContext, and a branch is counted against the licence before anything is written. Each
 * write method ends with one SaveChangesAsync call.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

/// <summary>Branches (outlets) and their tables. Creating a branch counts against the licence's branch limit.</summary>
public sealed class BranchService(IAppDbContext db, ICurrentContext ctx, LicenseService license)
{
    public async Task<IReadOnlyList<BranchRow>> ListAsync(CancellationToken ct = default) =>
        await db.Branches.AsNoTracking().OrderBy(b => b.Code)
            .Select(b => new BranchRow(b.Id, b.Code, b.Name, b.Address, b.Phone, b.IsActive))
            .ToListAsync(ct);

    public async Task CreateAsync(string code, string name, string? address, string? phone,
        CancellationToken ct = default)
    {
        // Headroom for one more branch is asked for first, ahead of validation and the duplicate
        // check.
        await license.RequireHeadroomAsync(LimitKind.Branches, 1, ct);
        // The code is upper-cased before the length and duplicate checks, so "dt1" is stored as
        // DT1 and clashes with an existing DT1.
        code = Guard.Required(code, "Branch code").ToUpperInvariant();
        if (code.Length > 8)
            throw new AppException("Branch code: 8 characters max (it prints on every receipt number).", 400);
        if (await db.Branches.AnyAsync(b => b.Code == code, ct))
            throw new AppException("Code " + code + " is taken.", 400);
        db.Branches.Add(new Branch
        {
            TenantId = ctx.TenantId, Code = code, Name = Guard.Required(name, "Branch name"),
            Address = address, Phone = phone,
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Every branch's pin — for the tenant-wide branch map.</summary>
    public async Task<IReadOnlyDictionary<Guid, (double Lat, double Lng)>> LocationsAsync(CancellationToken ct = default)
    {
        var rows = await db.BranchLocations.AsNoTracking().ToListAsync(ct);
        return rows.ToDictionary(l => l.BranchId, l => (l.Latitude, l.Longitude));
    }

    /// <summary>Sets (or, with both left empty, clears) a branch's pin.</summary>
    public async Task SetLocationAsync(Guid branchId, double? lat, double? lng,
        CancellationToken ct = default)
    {
        if (!await db.Branches.AnyAsync(b => b.Id == branchId, ct))
            throw new NotFoundException("Branch");
        var existing = await db.BranchLocations.FirstOrDefaultAsync(l => l.BranchId == branchId, ct);
        // Both empty means clear: the existing row, if any, is removed; with no row, the save has
        // nothing to write.
        if (lat is null && lng is null)
        {
            if (existing is not null) db.BranchLocations.Remove(existing);
            await db.SaveChangesAsync(ct);
            return;
        }
        if (lat is null || lng is null)
            throw new AppException("Give both latitude and longitude, or leave both empty.", 400);
        // IsFinite is needed because NaN fails every comparison: Math.Abs(NaN) > 90 is false, so
        // NaN would otherwise pass; 90 and -180 themselves are accepted.
        if (!double.IsFinite(lat.Value) || !double.IsFinite(lng.Value)
            || Math.Abs(lat.Value) > 90 || Math.Abs(lng.Value) > 180)
            throw new AppException("Latitude must be between -90 and 90, longitude between -180 and 180.", 400);
        // Reusing the fetched row instead of adding another keeps a single location per branch,
        // which LocationsAsync relies on when it builds a dictionary keyed by branch id.
        if (existing is null)
            db.BranchLocations.Add(new BranchLocation
                { BranchId = branchId, Latitude = lat.Value, Longitude = lng.Value });
        else
        {
            existing.Latitude = lat.Value;
            existing.Longitude = lng.Value;
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task AddTableAsync(Guid branchId, string name, string? area, int seats,
        CancellationToken ct = default)
    {
        // Seats of zero or below fall back to 4; the table takes the current tenant, not one read
        // from the branch.
        db.DiningTables.Add(new DiningTable
        {
            TenantId = ctx.TenantId, BranchId = branchId,
            Name = Guard.Required(name, "Table name"), Area = area, Seats = seats <= 0 ? 4 : seats,
        });
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<DiningTable>> TablesAsync(Guid branchId, CancellationToken ct = default) =>
        await db.DiningTables.AsNoTracking().Where(t => t.BranchId == branchId).OrderBy(t => t.Name)
            .ToListAsync(ct);
}
