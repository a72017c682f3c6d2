/*
 * Checks database start-up in two cases. InitialiseDatabaseAsync on a new SQLite till file reports
 * a fresh database, and a second run reports no change. SchemaMigrator, run over a PostgreSQL
 * database first built from a smaller model, adds a new table whose integer key numbers rows from
 * 1. The nested Older and Newer contexts are those two models, Newer adding Ticket on top of
 * Older's Note.
 */
using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Infrastructure;
using TelsaTia.Infrastructure.Persistence.Schema;
using TelsaTia.Tests.Accounts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Infrastructure;

public class DatabaseInitialiseTests
{
    [Fact]
    public async Task A_fresh_till_database_is_created_and_a_second_start_changes_nothing()
    {
        // A unique temp file per run means the first initialise always meets an empty database.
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

    [Fact]
    public async Task A_table_added_to_an_older_cloud_database_numbers_rows_by_its_generated_key()
    {
        var cs = $"{Cloud.Server};Database=telsatia_{Guid.NewGuid():N}";
        // Older is disposed before Newer opens, so the second upgrade starts from exactly the
        // schema the first model left.
        await using (var older = new Older(cs)) Assert.True((await new SchemaMigrator(older, []).UpgradeAsync()).Ok);
        await using var newer = new Newer(cs);
        var report = await new SchemaMigrator(newer, []).UpgradeAsync();
        Assert.True(report.Ok, report.Failure);
        newer.AddRange(new Ticket(), new Ticket());
        await newer.SaveChangesAsync();
        // Rows getting 1 and 2 shows the key on the added table is generated by the database on
        // insert.
        Assert.Equal([1, 2], newer.Set<Ticket>().OrderBy(x => x.Id).Select(x => x.Id).ToList());
        // The database name is unique per run, so it is dropped here rather than left on the
        // server.
        await newer.Database.EnsureDeletedAsync();
    }

    public sealed class Note { public Guid Id { get; set; } }
    public sealed class Ticket { public int Id { get; set; } }
    class Older(string cs) : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder o) => o.UseNpgsql(cs);
        protected override void OnModelCreating(ModelBuilder b) => b.Entity<Note>();
    }
    sealed class Newer(string cs) : Older(cs)
    {
        protected override void OnModelCreating(ModelBuilder b) { base.OnModelCreating(b); b.Entity<Ticket>(); }
    }
}
