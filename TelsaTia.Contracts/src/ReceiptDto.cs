/*
 * Immutable positional record holding one printable sale or return receipt: its identity,
 * timestamp, line items, totals, payments, change due and print flags.
 */
using System;
using System.Collections.Generic;
namespace TelsaTia.Contracts;
/// <summary>
/// The last four parameters have defaults, so callers may omit them and get no bill discount, no
/// percentage, an original print and no approver.
/// </summary>
public sealed record ReceiptDto(
    string Title, IReadOnlyList<string> HeaderLines, string DocumentNo, DateTime OccurredAtUtc,
    string? CashierName, string? CustomerName, IReadOnlyList<ReceiptLineDto> Lines,
    decimal SubTotal, decimal DiscountTotal, decimal TaxTotal, decimal GrandTotal,
    IReadOnlyList<ReceiptPaymentDto> Payments, decimal ChangeDue, string? Footer, string CurrencyCode, bool IsReturn, bool OpenDrawer,
    decimal BillDiscount = 0m, // the cart-level (bill) discount component
    decimal? BillDiscountPercent = null, // the % chip applied to reach BillDiscount (null for a flat ₹ discount or none)
    bool IsReprint = false,
    string? AuthorizedByName = null);
