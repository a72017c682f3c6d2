/*
 * Days of the week as bits; for example Sat|Sun is 96, which is Weekend.
 */
namespace TelsaTia.Domain.Sales;

[Flags]
public enum DayMask
{
    None = 0,
    Mon = 1,
    Tue = 2,
    Wed = 4,
    Thu = 8,
    Fri = 16,
    Sat = 32,
    Sun = 64,
    Weekdays = Mon | Tue | Wed | Thu | Fri,
    Weekend = Sat | Sun,
    All = Weekdays | Weekend,
}
