/*
 * Keeps per-tenant scale-label barcode layouts: lists them, decodes a sample code against an
 * unsaved draft, validates and saves a layout, and soft-deletes or restores one. Every write sets
 * fields on a tracked entity and then commits with SaveChangesAsync. Listing, saving and deleting
 * take the tenant from the injected current context. Preview is static and touches no database; it
 * only hands the draft to ScaleBarcodeDecoder.
 */
using System.Runtime.InteropServices;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>
/// Maintains <see cref="ScaleBarcodeProfile"/> rows — the per-tenant layouts used
/// to turn a scale label barcode into a PLU + weight/price.
/// </summary>
public sealed class ScaleBarcodeProfileService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;

    public ScaleBarcodeProfileService(IAppDbContext db, ICurrentContext ctx)
    {
        _db = db;
        _ctx = ctx;
    }

    public async Task<IReadOnlyList<ScaleBarcodeProfileRow>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        // IgnoreQueryFilters drops every model-level filter, so the tenant condition is added back
        // by hand. The other branch relies on the context's own filters.
        var q = includeDeleted
            ? _db.ScaleBarcodeProfiles.IgnoreQueryFilters().Where(p => p.TenantId == _ctx.TenantId)
            : _db.ScaleBarcodeProfiles.AsQueryable();
        var rows = await q
            .AsNoTracking()
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .ToListAsync(ct);
        // Projection runs in memory after ToListAsync, so the row constructor never has to
        // translate to SQL.
        return rows.Select(p => new ScaleBarcodeProfileRow(
            p.Id, p.Name, p.IsActive, p.SortOrder,
            p.TotalLength, p.Prefix, p.PluStart, p.PluLength, p.ValueStart, p.ValueLength,
            p.ValueKind, p.ValueDecimals, p.HasCheckDigit, p.IsDeleted)).ToList();
    }

    /// <summary>
    /// Runs an editor draft over a sample code and returns what it decodes to.
    /// </summary>
    public static (bool Ok, string Plu, decimal Value, string? Reason) Preview(ScaleBarcodeProfileEdit m)
    {
        // A blank sample is not an error, so the result carries no reason text.
        if (string.IsNullOrWhiteSpace(m.TestCode)) return (false, "", 0m, null);

        // The draft is never added to the context, and none of SaveAsync's position checks run on
        // it, so a layout can be previewed before it is valid.
        var draft = new ScaleBarcodeProfile
        {
            TotalLength = m.TotalLength, Prefix = m.Prefix,
            PluStart = m.PluStart, PluLength = m.PluLength,
            ValueStart = m.ValueStart, ValueLength = m.ValueLength,
            ValueKind = m.ValueKind, ValueDecimals = m.ValueDecimals,
            HasCheckDigit = m.HasCheckDigit,
        };

        return ScaleBarcodeDecoder.TryDecodeOne(draft, m.TestCode.Trim(), out var plu, out var value)
            ? (true, plu, value, null)
            : (false, "", 0m, "That code doesn't match this layout.");
    }

    public async Task<Guid> SaveAsync(ScaleBarcodeProfileEdit m, CancellationToken ct = default)
    {
        var name = Guard.Required(m.Name, "Name");
        if (m.TotalLength <= 0)
            throw new AppException("Total length must be greater than zero.", 400);
        // Start is zero-based and the end is exclusive. With TotalLength 13, start 2 and length 5
        // end at 7 and pass, while start 10 and length 5 reach 15 and are rejected.
        if (m.PluLength <= 0 || m.PluStart < 0 || m.PluStart + m.PluLength > m.TotalLength)
            throw new AppException("The PLU position doesn't fit inside the total length.", 400);
        if (m.ValueLength <= 0 || m.ValueStart < 0 || m.ValueStart + m.ValueLength > m.TotalLength)
            throw new AppException("The value position doesn't fit inside the total length.", 400);
        if (m.HasCheckDigit && m.TotalLength != 13)
            throw new AppException("A check digit only applies to a 13-digit (EAN-13) code.", 400);

        // Excluding the edited row's own Id lets a record keep its name. For a new row m.Id is
        // null, so any row with that name blocks the save.
        if (await _db.ScaleBarcodeProfiles.AnyAsync(
                p => p.Name == name && p.Id != m.Id, ct))
            throw new AppException($"'{name}' already exists.", 400);

        ScaleBarcodeProfile e;
        if (m.Id is { } id)
        {
            e = await _db.ScaleBarcodeProfiles.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Scale barcode profile");
        }
        else
        {
            // A new row takes its tenant from the current context, and its Id is read only after
            // SaveChangesAsync.
            e = new ScaleBarcodeProfile { TenantId = _ctx.TenantId };
            _db.ScaleBarcodeProfiles.Add(e);
        }

        e.Name = name;
        e.IsActive = m.IsActive;
        e.SortOrder = m.SortOrder;
        e.TotalLength = m.TotalLength;
        // Only the saved prefix is trimmed, while Preview passes the prefix through untouched.
        e.Prefix = m.Prefix.Trim();
        e.PluStart = m.PluStart;
        e.PluLength = m.PluLength;
        e.ValueStart = m.ValueStart;
        e.ValueLength = m.ValueLength;
        e.ValueKind = m.ValueKind;
        e.ValueDecimals = m.ValueDecimals;
        e.HasCheckDigit = m.HasCheckDigit;

        await _db.SaveChangesAsync(ct);
        return e.Id;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Both delete and restore only flip IsDeleted, so a hidden layout keeps all its fields and
        // comes back unchanged.
        var e = await SoftDelete.FindAnyAsync<ScaleBarcodeProfile>(_db.ScaleBarcodeProfiles, _ctx.TenantId, id, ct);
        e.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        var e = await SoftDelete.FindAnyAsync<ScaleBarcodeProfile>(_db.ScaleBarcodeProfiles, _ctx.TenantId, id, ct);
        e.IsDeleted = false;
        await _db.SaveChangesAsync(ct);
    }
}
