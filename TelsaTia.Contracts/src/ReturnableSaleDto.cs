namespace TelsaTia.Contracts;

/// <summary>A completed sale + its remaining-returnable lines, for the picker.</summary>
public sealed record ReturnableSaleDto(
    Guid SaleId, string DocumentNo, DateTime OccurredAtUtc,
    Guid? CustomerId, string? CustomerName,
    decimal GrandTotal, decimal OnAccountAmount, decimal? Outstanding,
    IReadOnlyList<ReturnableLineDto> Lines);
