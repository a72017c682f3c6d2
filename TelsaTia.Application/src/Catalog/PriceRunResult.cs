/*
 * Positional record carrying one run's results, compared by value across all six fields.
 */
using System;

namespace TelsaTia.Application.Catalog;

/// <summary>
/// Nothing checks the counts or the percentage; they are stored as passed.
/// </summary>
public sealed record PriceRunResult(
    Guid RunId,
    string Label,
    int Changed,
    int Skipped,
    int Blocked,
    decimal AverageChangePercent);
