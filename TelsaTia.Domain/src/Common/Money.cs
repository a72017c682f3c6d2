namespace TelsaTia.Domain.Common;

/// <summary>Rounds amounts the way the tills store them.</summary>
public static class Money
{
    public static decimal Round(decimal value, int decimals = 2) =>
        Math.Round(value, decimals, MidpointRounding.AwayFromZero);
}
