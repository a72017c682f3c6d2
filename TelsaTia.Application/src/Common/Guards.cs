/*
 * Supplies the real clock and a guard for required text fields.
 */
namespace TelsaTia.Application.Common;

using TelsaTia.Application.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    /// <summary>
    /// Uses local time, so Today can differ from the date of UtcNow near midnight.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}

public static class Guard
{
    /// <summary>
    /// Whitespace-only counts as missing; a valid value comes back trimmed.
    /// </summary>
    public static string Required(string? value, string field)
        => string.IsNullOrWhiteSpace(value) ? throw new AppException($"{field} is required.", 400) : value.Trim();
}
