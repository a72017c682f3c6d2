/*
 * Terminal kinds; Till aliases Pos and Server aliases Desktop.
 */
namespace TelsaTia.Domain.Tenancy;

public enum TerminalKind
{
    Pos,
    Counter,
    Desktop,
    Browser,
    Till = Pos,
    Server = Desktop,
}
