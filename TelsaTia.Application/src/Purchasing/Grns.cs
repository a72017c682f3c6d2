/*
 * Checks received quantities against a product's unit rules and defines the request for recording
 * a goods receipt, with per-line cost, batch, expiry and price data. Invalid quantities raise an
 * AppException with status 400.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Sales;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Purchasing;

internal static class Quantities
{
    public static void Check(Product p, decimal qty, bool allowZero = false)
    {
        // Negative quantities are always rejected; zero passes only when allowZero is true.
        if (qty < 0 || (!allowZero && qty == 0))
            throw new AppException($"Quantity for {p.Name} must be greater than zero.", 400);
        // For a product without decimal quantities, 2.5 fails because Truncate gives 2, while 3.0
        // passes.
        if (!p.AllowDecimalQty && qty != decimal.Truncate(qty))
            throw new AppException($"{p.Name} is counted in whole {p.Unit}; {qty} is not allowed.", 400);
    }
}

/// <summary>
/// PurchaseOrderLineId is optional and defaults to null.
/// </summary>
public sealed record GrnLineInput(Guid ProductId, decimal Quantity, decimal FreeQuantity,
    decimal UnitCost, decimal Discount, string? BatchNo = null, DateOnly? ExpiryDate = null,
    decimal? SellingPrice = null, decimal? Mrp = null, Guid? PurchaseOrderLineId = null);

public sealed record GrnRequest(Guid BranchId, Guid SupplierId, Guid? PurchaseOrderId,
    string? SupplierInvoiceNo, DateOnly? SupplierInvoiceDate, DateOnly ReceivedDate, string? Note,
    decimal? BillDiscountPercent, decimal? BillDiscountAmount, decimal TaxAmount, decimal OtherCharges,
    PriceUpdateMode PriceMode, decimal PaidNow, PaymentMethod PaidMethod, string? PaidReference,
    IReadOnlyList<GrnLineInput> Lines);
