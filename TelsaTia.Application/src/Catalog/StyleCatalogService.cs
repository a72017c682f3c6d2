/*
 * Carries a product style, its variant rows, and the input and counts for generating size and
 * colour variants.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Application.Inventory;
using System.ComponentModel.DataAnnotations;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// A flat row for one variant; OnHand is a decimal, so fractional stock quantities fit.
/// </summary>
public sealed record VariantRow(
    Guid Id, string Sku, string Name, string? Size, string? Colour,
    decimal Price, decimal Cost, string? Barcode, bool IsActive, decimal OnHand);

/// <summary>
/// Style-level tax settings sit beside the read-only list of its variants.
/// </summary>
public sealed record StyleView(
    Guid Id, string Sku, string Name, decimal Price, decimal Cost,
    decimal TaxRate, bool PricesIncludeTax, IReadOnlyList<VariantRow> Variants);

// Basis = whether BasePrice is ex-tax or inc-tax.
public sealed class VariantGenerateRequest
{
    public string? Sizes { get; set; }        // comma list, e.g. "S,M,L,XL"
    public string? Colours { get; set; }      // comma list, e.g. "Red,Blue"
    /// <summary>
    /// Nullable, so a request may leave the base price unset.
    /// </summary>
    public decimal? BasePrice { get; set; }
    public PriceBasis Basis { get; set; }
}

/// <summary>
/// Two counts returned for one generation request.
/// </summary>
public sealed record VariantGenerateResult(int Created, int Skipped);
