namespace TelsaTia.Application.Sales;

using TelsaTia.Domain;
using TelsaTia.Domain.Sales;

/// <summary>One quotation line.</summary>
public sealed record QuotationLineInput(Guid ProductId, decimal Quantity, decimal? UnitPrice, decimal Discount);

/// <summary>Create or update a quotation. <see cref="ValidUntil"/> is required.</summary>
public sealed record QuotationRequest(
    Guid? Id,
    Guid BranchId,
    Guid? CustomerId,
    DateOnly ValidUntil,
    string? Note,
    IReadOnlyList<QuotationLineInput> Lines);

/// <summary>Read projection for the quotation list.</summary>
public sealed record QuotationRow(
    Guid Id,
    string DocumentNo,
    DateOnly QuoteDate,
    DateOnly ValidUntil,
    string CustomerName,
    decimal GrandTotal,
    QuotationStatus Status,
    bool Expired,
    Guid? ConvertedSaleId);

/// <summary>Payment details for converting a quotation into a sale.</summary>
public sealed record ConvertQuotationRequest(
    PaymentMethod Method,
    decimal AdvancePaid = 0m,
    PaymentMethod AdvanceMethod = PaymentMethod.Cash,
    bool UseCustomerCredit = false,
    string? Reference = null);
