using TelsaTia.Application.Abstractions;

namespace TelsaTia.Tests;

/// <summary>The request's identity; a test signs someone in by setting it.</summary>
public sealed class TestContext : ICurrentContext
{
    public Guid TenantId { get; set; }
    public Guid? UserId { get; set; }
    public string UserName { get; set; } = "test";
    public Guid? BranchId { get; set; }
    public Guid? TerminalId { get; set; }
}

/// <summary>A clock the test can set or move, to reach an end date or turn a clock back.</summary>
public sealed class TestClock : IClock
{
    public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    public DateOnly Today => DateOnly.FromDateTime(UtcNow);
}
