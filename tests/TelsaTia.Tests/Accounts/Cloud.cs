using TelsaTia.Stubs.Cloud;
using Microsoft.Extensions.DependencyInjection;
using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Licensing;
using TelsaTia.Application.Notifications;
using TelsaTia.Domain.Features;
using TelsaTia.Infrastructure;
using TelsaTia.Infrastructure.Persistence;

namespace TelsaTia.Tests.Accounts;

/// <summary>The cloud's services as its host builds them, on a fresh PostgreSQL database that is dropped at the end.</summary>
public sealed class Cloud : IAsyncDisposable
{
    internal static readonly string Server = Environment.GetEnvironmentVariable("TELSATIA_TEST_PG")
        ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
    readonly string name = "telsatia_" + Guid.NewGuid().ToString("N");
    public CloudContext Context { get; } = new();
    public TestClock Clock { get; } = new();
    ServiceProvider sp = null!;

    public static async Task<Cloud> StartAsync()
    {
        var cloud = new Cloud();
        var services = new ServiceCollection().AddLogging()
            .AddScoped<ICurrentContext>(_ => cloud.Context).AddSingleton<IClock>(cloud.Clock)
            .AddApplication()
            .AddInfrastructure(DatabaseProvider.PostgreSql, $"{Server};Database={cloud.name}",
                new PosHostOptions { Role = HostRole.Cloud }, new EmailOptions());
        cloud.sp = services.BuildServiceProvider();
        var report = await TelsaTia.Infrastructure.DependencyInjection.InitialiseDatabaseAsync(cloud.sp);
        Assert.True(report.Ok, report.Failure);
        await cloud.Get<PackageService>().EnsureDefaultsAsync();   // the plans on sale, as a cloud start seeds them
        return cloud;
    }

    /// <summary>A service from a new scope, as each request gets one.</summary>
    public T Get<T>() where T : notnull => sp.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>Signs up a business on the trial of the given plan (the default plan when none) and signs its owner in.</summary>
    public async Task<SignedInUser> RegisterAsync(string email = "ana@corner.test", IndustryPack pack = IndustryPack.Retail,
        string? package = null, string company = "Corner Shop")
    {
        var owner = await Get<AccountService>().RegisterAsync(
            new RegisterTenantRequest(company, pack, "Ana", email, "secret-pass", "Main", package));
        Context.TenantId = owner.TenantId;
        Context.UserId = owner.UserId;
        return owner;
    }

    public async ValueTask DisposeAsync()
    {
        await Get<AppDbContext>().Database.EnsureDeletedAsync();
        await sp.DisposeAsync();
    }
}
