using System;
namespace TelsaTia.Contracts;
/// <summary>The outcome of a completed checkout.</summary>
public sealed record CheckoutResult(Guid SaleId, string DocumentNo, decimal GrandTotal, decimal ChangeDue, ReceiptDto Receipt);
