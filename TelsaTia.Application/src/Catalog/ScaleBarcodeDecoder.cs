/*
 * Reads a scale-label barcode (an EAN-13 or similar printed by a weighing scale) into a PLU and a
 * value, using the tenant's ScaleBarcodeProfile layouts. TryDecodeOne checks one layout: length,
 * prefix, digits only, the EAN-13 check digit when the layout asks for it, then cuts out the PLU
 * and the value and scales the value by its decimals. TryDecodeAsync tries the active layouts in
 * SortOrder and returns the first match.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Catalog;

/// <summary>A decoded scale label: the PLU (matched against SKU), the value and what it means.</summary>
public sealed record ScaleBarcodeHit(Guid ProfileId, string Plu, decimal Value, ScaleBarcodeValueKind ValueKind);

/// <summary>Turns scale-label barcodes into PLU + weight/price/quantity.</summary>
public sealed class ScaleBarcodeDecoder(IAppDbContext db)
{
    /// <summary>The first active layout (by SortOrder, then Name) that reads the code, or null.</summary>
    public async Task<ScaleBarcodeHit?> TryDecodeAsync(string code, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim();
        var profiles = await db.ScaleBarcodeProfiles.AsNoTracking()
            .Where(p => p.IsActive && !p.IsDeleted && p.TotalLength == code.Length)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .ToListAsync(ct);
        foreach (var p in profiles)
            if (TryDecodeOne(p, code, out var plu, out var value))
                return new ScaleBarcodeHit(p.Id, plu, value, p.ValueKind);
        return null;
    }

    /// <summary>Reads <paramref name="code"/> with one layout; false when it does not fit.</summary>
    public static bool TryDecodeOne(ScaleBarcodeProfile p, string code, out string plu, out decimal value)
    {
        plu = "";
        value = 0m;
        if (string.IsNullOrEmpty(code) || code.Length != p.TotalLength) return false;
        if (!code.All(char.IsAsciiDigit)) return false;
        var prefix = p.Prefix ?? "";
        if (!code.StartsWith(prefix, StringComparison.Ordinal)) return false;
        if (p.PluLength <= 0 || p.PluStart < 0 || p.PluStart + p.PluLength > code.Length) return false;
        if (p.ValueLength <= 0 || p.ValueStart < 0 || p.ValueStart + p.ValueLength > code.Length) return false;
        if (p.HasCheckDigit && !Ean13CheckOk(code)) return false;

        plu = code.Substring(p.PluStart, p.PluLength);
        var raw = long.Parse(code.AsSpan(p.ValueStart, p.ValueLength));
        var decimals = Math.Clamp(p.ValueDecimals, 0, 6);
        value = raw;
        for (var i = 0; i < decimals; i++) value /= 10m;
        return true;
    }

    /// <summary>Standard EAN-13 check: weights 1,3,1,3… over the first 12 digits.</summary>
    private static bool Ean13CheckOk(string code)
    {
        if (code.Length != 13) return false;
        var sum = 0;
        for (var i = 0; i < 12; i++) sum += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10 == code[12] - '0';
    }
}
