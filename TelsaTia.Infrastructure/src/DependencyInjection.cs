/*
 * Registers the infrastructure half of the application: the EF Core context on the chosen
 * provider (also exposed as IAppDbContext), the host options, the implementations of the
 * Application's abstractions (clock, password hasher, outbox, fallback current context, secret
 * protector, database backup), SMTP e-mail with its queue and sender when e-mail is configured,
 * and the schema migrator with its data migrations. InitialiseDatabaseAsync then brings the
 * database to the current schema at start-up and reports what it did instead of throwing.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Backup;
using TelsaTia.Application.Common;
using TelsaTia.Application.Fiscal;
using TelsaTia.Application.Notifications;
using TelsaTia.Application.Sync;
using TelsaTia.Infrastructure.Backup;
using TelsaTia.Infrastructure.Notifications;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Infrastructure.Persistence.Schema;
using TelsaTia.Infrastructure.Services;

namespace TelsaTia.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Adds the infrastructure services.
    /// </summary>
    /// <param name="provider">Which database engine <paramref name="connectionString"/> points at.</param>
    /// <param name="connectionString">The provider's connection string, e.g. "Data Source=pos.db" for SQLite.</param>
    /// <param name="host">What this process is (cloud or till); registered as a singleton.</param>
    /// <param name="email">
    /// SMTP settings. When given, <see cref="EmailOptions"/>, <see cref="IEmailTransport"/>
    /// (<see cref="SmtpEmailTransport"/>), the queue (<see cref="EmailQueue"/> /
    /// <see cref="IEmailTransportQueue"/>) and the <see cref="EmailDispatchWorker"/> that drains
    /// it are registered; when null (a till) none of them is.
    /// </param>
    /// <remarks>
    /// Registrations a host or AddApplication may already have made (ICurrentContext, IClock,
    /// OutboxGate, the e-mail queue) are added with TryAdd, so the earlier one wins.
    /// </remarks>
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        DatabaseProvider provider,
        string connectionString,
        PosHostOptions host,
        EmailOptions? email = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentNullException.ThrowIfNull(host);

        services.AddSingleton(host);

        services.AddDbContext<AppDbContext>(o =>
        {
            switch (provider)
            {
                case DatabaseProvider.Sqlite:
                    o.UseSqlite(connectionString);
                    break;
                case DatabaseProvider.PostgreSql:
                    o.UseNpgsql(connectionString);
                    break;
                case DatabaseProvider.SqlServer:
                    o.UseSqlServer(connectionString);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(provider), provider, "Unknown database provider.");
            }
            // Tenant filters sit on both ends of most relationships; the warning EF Core raises for
            // a required navigation to a filtered entity is expected here, not a mistake.
            o.ConfigureWarnings(w => w.Ignore(CoreEventId.PossibleIncorrectRequiredNavigationWithQueryFilterInteractionWarning));
        });
        services.AddScoped<IAppDbContext>(sp => sp.GetRequiredService<AppDbContext>());

        // The Application's abstractions.
        services.TryAddScoped<ICurrentContext, SystemCurrentContext>();
        services.TryAddSingleton<IClock, SystemClock>();
        services.TryAddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        services.TryAddScoped<OutboxGate>();
        services.TryAddScoped<IOutbox, Outbox>();
        services.AddDataProtection();
        services.TryAddSingleton<ISecretProtector, DataProtectionSecretProtector>();
        services.TryAddScoped<IDatabaseBackup, DatabaseBackup>();

        if (email is not null)
        {
            services.AddSingleton(email);
            services.TryAddSingleton<IEmailTransport, SmtpEmailTransport>();
            services.TryAddScoped<EmailQueue>();
            services.TryAddScoped<IEmailTransportQueue>(sp => sp.GetRequiredService<EmailQueue>());
            services.AddHostedService<EmailDispatchWorker>();
        }

        // Schema upgrade.
        services.AddScoped<IDataMigration, GrandfatherExistingTenants>();
        services.AddScoped(sp => new SchemaMigrator(
            sp.GetRequiredService<AppDbContext>(),
            sp.GetServices<IDataMigration>(),
            sp.GetService<ILogger<SchemaMigrator>>()));

        return services;
    }

    /// <summary>
    /// Brings the database to the current schema, once, before anything reads it: a missing or
    /// empty database is created from the model; an older one gets the missing tables, columns,
    /// foreign keys and indexes, then each pending data migration (see <see cref="SchemaMigrator"/>).
    /// </summary>
    /// <returns>
    /// The report. It never throws for a failed upgrade: <see cref="SchemaUpgradeReport.Ok"/> is
    /// false and <see cref="SchemaUpgradeReport.Failure"/> says why. The DDL runs in one
    /// transaction and each data migration in its own (with its history row), so a failing step
    /// is rolled back and the data is left as it was before that step.
    /// </returns>
    public static async Task<SchemaUpgradeReport> InitialiseDatabaseAsync(
        IServiceProvider services, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        var clock = Stopwatch.StartNew();
        try
        {
            await using var scope = services.CreateAsyncScope();
            var migrator = scope.ServiceProvider.GetRequiredService<SchemaMigrator>();
            return await migrator.UpgradeAsync(ct);
        }
        catch (Exception ex)
        {
            // Reached when the migrator cannot even be built (bad connection string, a model
            // that does not validate); UpgradeAsync reports its own failures.
            services.GetService<ILoggerFactory>()?.CreateLogger(typeof(DependencyInjection).FullName!)
                .LogError(ex, "The database could not be prepared");
            return new SchemaUpgradeReport(false, [], clock.Elapsed, ex.Message);
        }
    }
}
