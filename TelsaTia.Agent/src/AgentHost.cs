using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Notifications;
using TelsaTia.Infrastructure;
using TelsaTia.Agent.Hardware;
using TelsaTia.Agent.Sync;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sync;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.PosUi;
using TelsaTia.PosUi.Controllers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Agent;

/// <summary>
/// Composes the local till: the PosUi front-end served from this process, the till's own data
/// plumbing (settings, token-vault, sync, backups), hardware printing and the till's ambient
/// context. Helpers own the pieces; this just wires them.
/// </summary>
public static class AgentHost
{
    /// <summary>Where the till keeps its data and settings. %LOCALAPPDATA%\TelsaTia.</summary>
    public static string DefaultDataDir
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaTia");

    /// <summary>
    /// Build the till host. Owns the data directory: it is created here, and holds the
    /// settings, the data-protection keys and the SQLite database.
    /// </summary>
    public static WebApplication Build(string[] args, string? dataDir = null)
    {
        dataDir ??= DefaultDataDir;
        Directory.CreateDirectory(dataDir);

        var store = new AgentConfigStore(dataDir);
        var config = store.Current;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.WebHost.UseUrls(config.ListenOnLan ? $"http://0.0.0.0:{config.Port}" : $"http://localhost:{config.Port}");

        builder.Services.AddSingleton(store);

        // Keys live beside the till's data; on Windows they are additionally protected with DPAPI.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("TelsaTia.Agent")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "keys")));
        if (OperatingSystem.IsWindows())
            dataProtection.ProtectKeysWithDpapi();

        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<ICurrentContext, AgentCurrentContext>();
        builder.Services.AddApplication();
        builder.Services.AddInfrastructure(
            DatabaseProvider.Sqlite,
            "Data Source=" + Path.Combine(dataDir, "pos.db"),
            new PosHostOptions
            {
                Role = HostRole.Agent,
                AppVersion = typeof(AgentHost).Assembly.GetName().Version?.ToString() ?? "1.0.1"
            },
            null);
        // ErrorReporter needs CriticalAlertService, which needs these; with no owner address the till sends nothing.
        builder.Services.AddSingleton(new EmailOptions());
        builder.Services.AddScoped<EmailQueue>();

        builder.Services.AddSingleton<TokenVault>();
        builder.Services.AddSingleton<SyncStatus>();
        builder.Services.AddHttpClient<CloudClient>(c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddScoped<SyncEngine>();
        builder.Services.AddHostedService<SyncWorker>();
        builder.Services.AddHostedService<TillMaintenanceWorker>();
        builder.Services.AddSingleton<TillBackupService>();
        builder.Services.AddHostedService<TillBackupWorker>();
        builder.Services.AddSingleton<PrinterService>();

        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(o =>
            {
                o.LoginPath = "/Login";
                o.AccessDeniedPath = "/Denied";
                o.Cookie.Name = "telsatia-till";
                o.ExpireTimeSpan = TimeSpan.FromHours(14);
                o.Events.OnRedirectToLogin = ctx =>
                {
                    if (ctx.Request.IsApiRequest()) ctx.Response.StatusCode = 401; else ctx.Response.Redirect(ctx.RedirectUri);
                    return Task.CompletedTask;
                };
                o.Events.OnRedirectToAccessDenied = ctx =>
                {
                    if (ctx.Request.IsApiRequest()) ctx.Response.StatusCode = 403; else ctx.Response.Redirect(ctx.RedirectUri);
                    return Task.CompletedTask;
                };
            });
        builder.Services.AddAuthorization(o => o.AddPolicy("Manager", p => p.RequireRole("Owner", "Manager")));

        // The hardware endpoints accept cross-origin POSTs only from pages served by the
        // configured cloud host, read from the current settings on every request.
        builder.Services.AddCors(o => o.AddPolicy("hardware", p =>
            p.SetIsOriginAllowed(origin => IsCloudOrigin(store, origin))
             .AllowAnyHeader().WithMethods("POST")));

        var mvc = builder.Services.AddRazorPages(o =>
        {
            o.Conventions.AuthorizeFolder("/");
            o.Conventions.AllowAnonymousToPage("/Login");
            o.Conventions.AllowAnonymousToPage("/Setup");
            o.Conventions.AuthorizePage("/Settings", "Manager");
            o.Conventions.AuthorizePage("/Backup", "Manager");
        });
        builder.Services.AddControllers().AddJsonOptions(o => JsonDefaults.Configure(o.JsonSerializerOptions));
        builder.Services.ConfigureHttpJsonOptions(o => JsonDefaults.Configure(o.SerializerOptions));
        mvc.ConfigureApplicationPartManager(apm =>
        {
            apm.ApplicationParts.Clear();
            foreach (var asm in new[] { typeof(AgentHost).Assembly, typeof(PosApiController).Assembly })
            {
                var factory = Microsoft.AspNetCore.Mvc.ApplicationParts.ApplicationPartFactory.GetApplicationPartFactory(asm);
                foreach (var part in factory.GetApplicationParts(asm)) apm.ApplicationParts.Add(part);
            }
        });

        // Business-day cut-off and future bookings use this site's wall-clock day. Set "Pos:UtcOffset"
        // (e.g. "02:00") once at setup.
        ReportService.TryConfigureOffset(builder.Configuration["Pos:UtcOffset"]);

        var app = builder.Build();
        app.UseApiExceptions();

        // Answer Private Network Access preflights, and send every request to Setup until
        // this till has been activated.
        app.Use(async (http, next) =>
        {
            if (http.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                http.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            if (!store.Current.IsActivated
                && !http.Request.Path.StartsWithSegments("/Setup")
                && !http.Request.Path.StartsWithSegments("/pos-assets")
                && !http.Request.Path.StartsWithSegments("/agent"))
            { http.Response.Redirect("/Setup"); return; }
            await next();
        });

        app.UseRouting();
        app.UseCors();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapControllers();
        app.MapRazorPages();
        MapAgentEndpoints(app);

        return app;
    }

    /// <summary>
    /// Bring this till's SQLite database to the current schema before anything reads it.
    /// If the upgrade cannot be completed the till refuses to start.
    /// </summary>
    public static async Task InitialiseAsync(this WebApplication app)
    {
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("TelsaTia.Till");

        var upgrade = await TelsaTia.Infrastructure.DependencyInjection
            .InitialiseDatabaseAsync(app.Services);
        if (!upgrade.Ok)
            throw new InvalidOperationException(
                "The till database could not be brought up to this version: " + upgrade.Failure +
                ". The data has not been changed; reinstall the previous version or contact support.");
        if (upgrade.Changed)
            log.LogInformation("Till database ready: {Summary}", upgrade.Summary());

        // WAL allows concurrent reads while a sale is written, avoiding lock timeouts at
        // the till.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
    }

    public static async Task RunAsync(string[] args)
    {
        var app = Build(args);
        await app.InitialiseAsync();
        await app.RunAsync();
    }

    /// <summary>True when the origin's host is the host of the configured cloud URL.</summary>
    private static bool IsCloudOrigin(AgentConfigStore store, string? origin)
    {
        var cloud = store.Current.CloudUrl;
        return cloud is not null && Uri.TryCreate(cloud, UriKind.Absolute, out var c)
            && Uri.TryCreate(origin, UriKind.Absolute, out var o)
            && string.Equals(c.Host, o.Host, StringComparison.OrdinalIgnoreCase);
    }

    private static void MapAgentEndpoints(WebApplication app)
    {
        // Unauthenticated hardware endpoints on a dedicated CORS group, so pages served by the
        // cloud can print on this machine. They drive only its printer/drawer.
        var hw = app.MapGroup("/hw").RequireCors("hardware");
        hw.MapPost("/receipt", async (ReceiptDto r, PrinterService p) => { await p.PrintReceiptAsync(r); return Results.Ok(); });
        hw.MapPost("/kot", async (KitchenTicketDto t, PrinterService p) => { await p.PrintKitchenAsync(t); return Results.Ok(); });
        hw.MapPost("/drawer", async (PrinterService p) => { await p.OpenDrawerAsync(); return Results.Ok(); });
        hw.MapPost("/report", async (ReportTable t, PrinterService p) => { await p.PrintReportAsync(t); return Results.Ok(); });

        // Sync status for the Agent console
        app.MapGet("/agent/status", async (AgentConfigStore store, SyncStatus status, IAppDbContext db) =>
        {
            if (store.Current.IsActivated)
            {
                status.Pending = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Pending);
                status.Rejected = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Rejected);
            }
            return Results.Ok(new
            {
                activated = store.Current.IsActivated, online = status.Online,
                locked = status.Locked, pending = status.Pending, rejected = status.Rejected,
                lastSuccessUtc = status.LastSuccessUtc, lastError = status.LastError,
                branch = store.Current.BranchName, terminal = store.Current.TerminalCode
            });
        });

        // The console's "Send now" button: wake the background sync loop at once so queued sales
        // go up promptly; the console then polls /agent/status for the outcome. Authenticated
        // (unlike the hardware endpoints) since it drives this till, not hardware.
        app.MapPost("/agent/sync-now", (SyncStatus status) =>
        {
            status.TriggerNow();
            return Results.Accepted();
        }).RequireAuthorization();

        // End the till user's session.
        app.MapGet("/logout", async (HttpContext http) =>
        {
            await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Redirect("/Login");
        });
    }
}
