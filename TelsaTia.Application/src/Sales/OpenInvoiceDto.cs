using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>
/// A sale with a balance still open: its total, the receivable part, what
/// has been settled and what remains outstanding.
/// </summary>
public sealed record OpenInvoiceDto(
    Guid SaleId, string? DocumentNo, DateTime OccurredAtUtc,
    DateOnly? DueDate, decimal Total, decimal Receivable,
    decimal Settled, decimal Outstanding, int DaysOverdue);

/// <summary>What one line of a customer's credit register is.</summary>
public sealed record CreditItemDto(
    CreditSourceType Type, Guid SourceId, string? DocumentNo,
    DateTime DateUtc, decimal Amount, decimal Applied, decimal Unapplied);
