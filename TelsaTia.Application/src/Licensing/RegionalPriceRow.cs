namespace TelsaTia.Application.Licensing;

/// <summary>
/// One flat price for a package in one currency, monthly and yearly.
/// </summary>
public sealed record RegionalPriceRow(
    System.Guid Id,
    System.Guid PackageId,
    string CurrencyCode,
    decimal PriceMonthly,
    decimal PriceYearly);
