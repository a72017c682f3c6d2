namespace TelsaTia.Application.Licensing;

/// <summary>One currency: its code, symbol, name and decimal places.</summary>
public sealed record CurrencyInfo(string Code, string Symbol, string Name, int Decimals);
