/*
 * Records hold bulk price-change results: preview rows with a derived key and change figures,
 * per-line import outcomes, and a run summary that is Ok when it has no errors.
 */
using TelsaTia.Application.Imports;

namespace TelsaTia.Application.Catalog;

public sealed record PricePreviewRow(Guid ProductId, string Sku, string Name, string Category,
    string BatchNo, Guid? BatchId, decimal OldPrice, decimal NewPrice, decimal Cost,
    decimal? Mrp, bool Blocked, string BlockedReason, Guid? BranchId = null, string? BranchName = null)
{
    /// <summary>
    /// A null BranchId or BatchId formats as empty, leaving adjacent colons.
    /// </summary>
    public string Key => $"{ProductId:N}:{BranchId:N}:{BatchId:N}";
    public decimal Difference => NewPrice - OldPrice;
    /// <summary>
    /// An OldPrice of zero yields 0 instead of dividing by zero; 200 to 250 gives 25.00.
    /// </summary>
    public decimal PercentChange => OldPrice == 0 ? 0 : Math.Round(100m * (NewPrice - OldPrice) / OldPrice, 2);
}

public sealed record PriceImportLine(int Line, string Sku, string? Name, string BranchCode,
    decimal OldPrice, decimal NewPrice, string Status, string Reason);

public sealed record PriceImportResult(bool DryRun, int Rows, IReadOnlyList<PriceImportLine> Lines,
    IReadOnlyList<ImportError> Errors, int Changed, int Unchanged, int Blocked, string? RunLabel)
{
    public bool Ok => Errors.Count == 0;
}
