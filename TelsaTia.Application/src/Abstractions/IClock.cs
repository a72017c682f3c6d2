/*
 * A time source, so callers such as OverrideAuthorizationService read UtcNow from it instead of
 * the system clock.
 */
namespace TelsaTia.Application.Abstractions;

/// <summary>Abstracted so code that reads the time is testable.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
    DateOnly Today { get; }
}
