/*
 * Builds a test host with the same service registrations as the application. It uses a fresh
 * SQLite file, or a new PostgreSQL database on the server named by TELSATIA_TEST_PG, with a
 * settable TestClock and a CloudContext. StartAsync initialises the schema and seeds a tenant,
 * branch and owner, reusing a twin's ids so a till and a cloud agree. RunAsync gives each unit of
 * work its own scope, and DisposeAsync drops the PostgreSQL database.
 */
using TelsaTia.Stubs.Cloud;
using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Notifications;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace TelsaTia.Tests.Operations;

/// <summary>The services as a host builds them, on a fresh SQLite file or PostgreSQL database, with one tenant, branch and owner.</summary>
public sealed class OpsHost : IAsyncDisposable
{
    /// <summary>
    /// Registered as the IClock singleton, so a test moves time for every service by setting
    /// UtcNow.
    /// </summary>
    public TestClock Clock { get; } = new();
    /// <summary>
    /// Registered as the ICurrentContext singleton. StartAsync fills in the tenant and user, and
    /// tests set the branch and terminal themselves.
    /// </summary>
    public CloudContext Ctx { get; } = new() { UserName = "tester" };
    public ServiceProvider Services { get; private set; } = null!;
    public Branch Branch { get; private set; } = null!;
    public string ConnectionString { get; private set; } = "";
    /// <summary>
    /// Set only on PostgreSQL. When it is null, DisposeAsync skips the drop.
    /// </summary>
    private string? _pgDb;

    /// <param name="twin">Another host whose tenant, branch and owner this one shares (a till and its cloud).</param>
    public static async Task<OpsHost> StartAsync(HostRole role, bool postgres = false, EmailOptions? email = null, OpsHost? twin = null)
    {
        var h = new OpsHost();
        if (postgres)
        {
            h._pgDb = "telsatia_ops_" + Guid.NewGuid().ToString("N");
            // A unique database name is appended to the server string from the environment, so
            // hosts never share data.
            h.ConnectionString = Environment.GetEnvironmentVariable("TELSATIA_TEST_PG") + ";Database=" + h._pgDb;
        }
        else h.ConnectionString = $"Data Source={Path.Combine(Path.GetTempPath(), $"telsatia-ops-{Guid.NewGuid():N}.db")}";
        // When no email options are passed, only the owner alert address is set.
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IClock>(h.Clock).AddSingleton<ICurrentContext>(h.Ctx)
            .AddApplication()
            .AddInfrastructure(postgres ? DatabaseProvider.PostgreSql : DatabaseProvider.Sqlite, h.ConnectionString,
                new PosHostOptions { Role = role }, email ?? new EmailOptions { OwnerAlertEmail = "owner@example.test" });
        h.Services = services.BuildServiceProvider();
        // The schema has to exist before the seed below can write rows.
        var report = await TelsaTia.Infrastructure.DependencyInjection.InitialiseDatabaseAsync(h.Services);
        Assert.True(report.Ok, report.Failure);

        // With a twin, the tenant, branch and owner ids are copied from it so data synced between
        // the two hosts refers to the same rows. Without a twin, new ids are used.
        var tenant = new Tenant { Id = twin?.Ctx.TenantId ?? Guid.NewGuid(), Name = "Ops shop", Features = FeatureFlags.All, CurrencyCode = "MYR", CreatedAtUtc = h.Clock.UtcNow };
        h.Ctx.TenantId = tenant.Id;
        h.Branch = new Branch { Id = twin?.Branch.Id ?? Guid.NewGuid(), TenantId = tenant.Id, Code = "MAIN", Name = "Main" };
        var owner = new AppUser { Id = twin?.Ctx.UserId ?? Guid.NewGuid(), TenantId = tenant.Id, Email = "owner@ops.test", FullName = "Owner", Role = UserRole.Owner };
        h.Ctx.UserId = owner.Id;
        await h.RunAsync<Application.Abstractions.IAppDbContext>(async db =>
        {
            db.Tenants.Add(tenant);
            db.Branches.Add(h.Branch);
            db.Users.Add(owner);
            await db.SaveChangesAsync();
        });
        return h;
    }

    /// <summary>Runs one unit of work in its own scope, the way a request does.</summary>
    public async Task<TResult> RunAsync<T, TResult>(Func<T, Task<TResult>> work) where T : notnull
    {
        // The scope, and everything it resolved, is disposed once the work finishes, so no tracked
        // entities carry over between calls.
        await using var scope = Services.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<T>());
    }

    /// <summary>
    /// Wraps an action that returns nothing in the generic overload, with true as a throwaway
    /// result.
    /// </summary>
    public async Task RunAsync<T>(Func<T, Task> work) where T : notnull
        => await RunAsync<T, bool>(async s => { await work(s); return true; });

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        if (_pgDb is null) return;
        // Pooled connections would keep the database in use. Clearing them, together with WITH
        // (FORCE), lets the drop go through.
        NpgsqlConnection.ClearAllPools();
        // Connects with the base string, without the test database, because PostgreSQL cannot drop
        // the database a connection is using.
        await using var con = new NpgsqlConnection(Environment.GetEnvironmentVariable("TELSATIA_TEST_PG"));
        await con.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS {_pgDb} WITH (FORCE)", con);
        await cmd.ExecuteNonQueryAsync();
    }
}
