using TelsaTia.Application.Abstractions;

namespace TelsaTia.Tests;

/// <summary>A clock the test can set or move, to reach an end date or turn a clock back.</summary>
public sealed class TestClock : IClock
{
    public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    public DateOnly Today => DateOnly.FromDateTime(UtcNow);
}
