using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>One line of a proposed sale.</summary>
public sealed record InvoiceLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal? UnitPrice,
    decimal Discount,
    Guid? BatchId = null,
    string? SerialNo = null);

/// <summary>A proposed invoice submitted for processing.</summary>
public sealed record InvoiceRequest(
    Guid BranchId,
    Guid? CustomerId,
    IReadOnlyList<InvoiceLineInput> Lines,
    PaymentMethod Method,
    decimal AdvancePaid = 0m,
    PaymentMethod AdvanceMethod = PaymentMethod.Cash,
    bool UseCustomerCredit = false,
    string? Reference = null,
    string? Note = null,
    Guid? QuotationId = null,
    Guid? ClientId = null,
    decimal? BillDiscountPercent = null,
    decimal? BillDiscountAmount = null);
