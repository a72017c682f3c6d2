namespace TelsaTia.Application.Licensing;

/// <summary>
/// What a visitor is shown the recurring price as: a currency, the two durations, and whether the
/// figures are a local price.
/// </summary>
public sealed record PriceView(
    string CurrencyCode,
    decimal Monthly,
    decimal Yearly,
    bool IsLocal)
{
    /// <summary>"Rs 15,999" ready to drop into copy.</summary>
    public string MonthlyText => Currencies.Format(Monthly, CurrencyCode);

    /// <summary>"Rs 159,999" ready to drop into copy.</summary>
    public string YearlyText => Currencies.Format(Yearly, CurrencyCode);
}
