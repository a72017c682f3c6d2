using System;
using System.Collections.Generic;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// Which products a price operation touches. Every property is optional;
/// empty = “all products”.
/// </summary>
/// <param name="OnlyInStock">
/// Restrict the run to products that are in stock. False by default.
/// </param>
public sealed record PriceScope(
    Guid? CategoryId = null,
    Guid? SubCategoryId = null,
    Guid? SupplierId = null,
    string? Search = null,
    IReadOnlyList<Guid>? ProductIds = null,
    bool OnlyInStock = false);
