/*
 * Quotation state; Invoiced equals Converted, and Void equals Cancelled.
 */
namespace TelsaTia.Domain.Sales;

public enum QuotationStatus
{
    Draft,
    Sent,
    Converted,
    Cancelled,
    Invoiced = Converted,
    Void = Cancelled,
}
