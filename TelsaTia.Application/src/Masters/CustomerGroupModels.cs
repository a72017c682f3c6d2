/*
 * Defines the data shapes for customer-group pricing: an editable form model, list rows for groups
 * and group prices, and the summary of a CSV import. These types hold values only and contain no
 * logic.
 */
using TelsaTia.Domain.Catalog;

namespace TelsaTia.Application.Masters;

/// <summary>POST body for create/update.</summary>
public sealed class CustomerGroupEdit
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = "";
    public GroupPricing Mode { get; set; }
    public decimal Percent { get; set; }
    /// <summary>
    /// Defaults to true, so a body that omits this field yields an active group.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }
}

/// <summary>One customer group, with how many customers it has and how many special prices it carries.</summary>
public sealed record CustomerGroupRow(
    Guid Id, string Name, GroupPricing Mode, decimal Percent,
    bool IsActive, bool IsDeleted, int Customers, int Prices);

/// <summary>A product as it looked under one group's price list.</summary>
public sealed record GroupPriceRow(Guid Id, string Sku, string Name, decimal NormalPrice, decimal Price);

/// <summary>What a group-price CSV upload did.</summary>
public sealed record GroupImportResult(int Added, int Updated, IReadOnlyList<string> Problems);
