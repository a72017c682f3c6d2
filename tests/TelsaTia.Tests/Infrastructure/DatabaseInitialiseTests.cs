using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Infrastructure;

public class DatabaseInitialiseTests
{
    [Fact]
    public async Task A_fresh_till_database_is_created_and_a_second_start_changes_nothing()
    {
        var file = Path.Combine(Path.GetTempPath(), $"telsatia-{Guid.NewGuid():N}.db");
        var services = new ServiceCollection().AddLogging().AddApplication()
            .AddInfrastructure(DatabaseProvider.Sqlite, $"Data Source={file}", new PosHostOptions { Role = HostRole.Agent });
        await using var sp = services.BuildServiceProvider();

        var first = await TelsaTia.Infrastructure.DependencyInjection.InitialiseDatabaseAsync(sp);
        Assert.True(first.Ok, first.Failure);
        Assert.True(first.FreshDatabase);

        var second = await TelsaTia.Infrastructure.DependencyInjection.InitialiseDatabaseAsync(sp);
        Assert.True(second.Ok, second.Failure);
        Assert.False(second.Changed);
    }
}
