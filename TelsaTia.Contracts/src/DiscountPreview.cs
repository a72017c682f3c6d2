/*
 * Sealed positional records describe a discount preview: a request with an optional customer and
 * its lines, and per-line results.
 */
using System;
using System.Collections.Generic;

namespace TelsaTia.Contracts;

public sealed record DiscountPreviewLine(Guid ProductId, decimal Quantity, decimal UnitPrice, decimal Discount);

public sealed record DiscountPreviewRequest(Guid? CustomerId, IReadOnlyList<DiscountPreviewLine> Lines);

public sealed record DiscountPreviewLineResult(int Index, decimal Discount, string? Rule);
