namespace TelsaTia.Application.Purchasing;

/// <summary>
/// Return of confirmed goods back to the supplier.
/// </summary>
/// <remarks>
/// <b>Creation convention (mirrors <see cref="IGoodsReceiptService.CreateAsync"/> and
/// <see cref="ISalesInvoiceReturnService"/>):</b> <c>CreateAsync</c> persists a
/// <b>Draft</b> purchase return only — <b>no stock movement, no ledger, no supplier
/// balance yet</b>. The stock-out and the supplier credit are applied together on
/// <c>ConfirmAsync</c>.
/// </remarks>
public interface IPurchaseReturnService
{
    /// <summary>
    /// Creates a Draft purchase return with explicit lines. Throws
    /// <see cref="AppValidationException"/> for invalid input.
    /// </summary>
    Task<PurchaseReturnDetailDto> CreateAsync(PurchaseReturnRequest request, CancellationToken ct = default);

    /// <summary>
    /// Confirms a Draft purchase return: decrements stock per line and reduces what is
    /// owed to the supplier in one unit of work.
    /// </summary>
    Task<PurchaseReturnDetailDto> ConfirmAsync(Guid id, CancellationToken ct = default);

    /// <summary>Lists purchase returns, optionally including Drafts.</summary>
    Task<IReadOnlyList<PurchaseReturnDto>> GetAsync(bool includeDrafts = false, CancellationToken ct = default);

    /// <summary>Gets one purchase return with its lines, or null if missing.</summary>
    Task<PurchaseReturnDetailDto?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Discards a Draft purchase return. Drafts have no stock movement or ledger rows,
    /// so discarding just removes the document and its lines.
    /// </summary>
    Task DiscardAsync(Guid id, CancellationToken ct = default);
}
