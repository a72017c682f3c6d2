/*
 * Error severities; Caution shares Warning's value, zero, the default.
 */
namespace TelsaTia.Domain.Support;

public enum ErrorSeverity
{
    Warning,
    Error,
    Critical,
    Caution = Warning,
}
