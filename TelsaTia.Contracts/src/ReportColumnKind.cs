/*
 * Explicit values pin each kind's number; an unset kind is Text.
 */
namespace TelsaTia.Contracts;

public enum ReportColumnKind
{
    Text = 0,
    Number = 1,
    Money = 2,
    Percent = 3,
    Date = 4,
    DateTime = 5,
}
