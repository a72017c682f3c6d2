/*
 * Records a completed sale by adding it to the context, building one stock movement for each line
 * whose product is stock-tracked goods, and handing the whole list to the ledger in one call. It
 * then runs receivables, on cloud hosts only, and loyalty, awaiting each step before the next.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Inventory;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Applies the side effects of a completed sale, in order:
///   1. Persist the sale aggregate.
///   2. Create stock movements for every tracked product.
///   3. Apply credit sales to the customer's receivables.
///   4. Award loyalty points.
/// </summary>
public sealed class SalePostingService
{
    private readonly IAppDbContext   _db;
    private readonly StockLedger    _ledger;
    private readonly ReceivablesService _receivables;
    private readonly PosHostOptions _host;
    private readonly LoyaltyService _loyalty;

    public SalePostingService(
        IAppDbContext db, StockLedger ledger, ReceivablesService receivables,
        PosHostOptions host, LoyaltyService loyalty)
    {
        _db = db;
        _ledger = ledger;
        _receivables = receivables;
        _host = host;
        _loyalty = loyalty;
    }

    /// <summary>
    /// <paramref name="products"/> must already cover every product id on the
    /// sale's lines.
    /// </summary>
    public async Task PostAsync(
        Sale                              sale,
        IReadOnlyDictionary<Guid, Product> products,
        CancellationToken                 ct = default)
    {
        _db.Sales.Add(sale);

        var movements = new List<StockMovement>();
        foreach (var line in sale.Lines)
        {
            // A line whose product is missing from the dictionary is skipped and gets no movement.
            if (!products.TryGetValue(line.ProductId, out var product)) continue;
            if (!product.TrackStock) continue;
            // Tracked products of any kind other than Goods still move no stock.
            if (product.Kind != ProductKind.Goods) continue;

            // A container deposit sold out moves no stock.
            if (product.IsContainerDeposit && sale.Kind == SaleKind.Sale) continue;

            // A container deposit on a sale kind other than Sale, such as a sales return, passes
            // the check above and still gets a movement. With a Sign of 1 and a quantity of 3 the
            // movement is -3; a Sign of -1 gives +3.
            movements.Add(new StockMovement
            {
                TenantId         = sale.TenantId,
                BranchId         = sale.BranchId,
                ProductId        = line.ProductId,
                BatchId          = line.BatchId,
                Quantity         = -sale.Sign * line.Quantity,
                UnitCost         = line.UnitCost,
                Type             = sale.Kind == SaleKind.SalesReturn
                                 ? MovementType.SalesReturn : MovementType.Sale,
                SourceDocumentId = sale.Id,
                SourceDocumentNo = sale.DocumentNo,
                TerminalId       = sale.TerminalId,
                OccurredAtUtc    = sale.OccurredAtUtc,
            });
        }

        // Called even when no line qualified, with an empty list.
        await _ledger.PostAsync(movements, ct);

        // Receivables are applied cloud-side only.
        if (_host.IsCloud)
        {
            await _receivables.OnSalePostedAsync(sale, ct);
        }
        // Loyalty runs on every host, after receivables where those apply.
        await _loyalty.OnSalePostedAsync(sale, ct);
    }
}
