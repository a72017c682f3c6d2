// STAND-IN FOR THE CLOUD. Not the cloud itself and not part of the till.
//
// The till (002, Sync/CloudClient) talks to a cloud over five endpoints. This host maps exactly those
// onto the project's own cloud services (AddApplication + AddInfrastructure, HostRole.Cloud), so every
// reply is computed by them from the database:
//   POST /api/terminals/activate        TerminalService.ActivateAsync
//   POST /api/sync/push                 SyncPushProcessor.ProcessAsync
//   GET  /api/sync/pull?cursor=&limit=  SyncPullService.PullAsync
//   GET  /api/sync/transfers/incoming   SyncPullService.IncomingTransfersAsync
//   GET  /api/sync/stock                SyncPullService.StockSnapshotAsync
// The device token handed out at activation is the terminal's id under Data Protection. Each /api/sync
// call unprotects it, takes tenant and branch from that terminal's row, and TerminalService.TouchAsync
// refuses a till that is unknown, retired or reset; a refusal is a 401 envelope.
// Settings: ConnectionStrings:Cloud, Cloud:Provider (PostgreSql, the default, or Sqlite), urls
// (default http://127.0.0.1:5100).
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Licensing;
using TelsaTia.Application.Sync;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure;

namespace TelsaTia.Stubs.Cloud;

/// <summary>The request's identity: the till the device token names, or the owner during setup.</summary>
public sealed class CloudContext : ICurrentContext
{
    public Guid TenantId { get; set; }
    public Guid? UserId { get; set; }
    public string UserName { get; set; } = "device";
    public Guid? BranchId { get; set; }
    public Guid? TerminalId { get; set; }
}

public static class CloudStandIn
{
    private const string TokenPurpose = "TelsaTia.Cloud.DeviceToken";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;
        if (cfg["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5100");
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
        builder.Services.AddScoped<CloudContext>();
        builder.Services.AddScoped<ICurrentContext>(sp => sp.GetRequiredService<CloudContext>());
        builder.Services.AddApplication();
        builder.Services.AddInfrastructure(
            Enum.Parse<DatabaseProvider>(cfg["Cloud:Provider"] ?? "PostgreSql", true),
            cfg.GetConnectionString("Cloud") ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=telsatia_cloud",
            new PosHostOptions { Role = HostRole.Cloud });
        builder.Services.ConfigureHttpJsonOptions(o => JsonDefaults.Configure(o.SerializerOptions));

        var app = builder.Build();
        app.Use(async (http, next) =>
        {
            try
            {
                if (http.Request.Path.StartsWithSegments("/api/sync")) await AuthenticateAsync(http);
                await next();
            }
            catch (Exception ex) when (ex is AppException or DomainException && !http.Response.HasStarted)
            {
                http.Response.StatusCode = ex is AppException a ? a.StatusCode : 400;
                await http.Response.WriteAsJsonAsync(ApiResponse<object>.Fail(ex.Message), JsonDefaults.Options);
            }
        });

        app.MapPost("/api/terminals/activate", async (ActivateTerminalRequest req, TerminalService terminals,
            IDataProtectionProvider dp, CancellationToken ct) =>
        {
            var a = await terminals.ActivateAsync(req, ct);
            return ApiResponse<ActivateTerminalResponse>.Ok(new(a.Tenant.Id, a.Tenant.Name,
                a.Branch.Id, a.Branch.Code, a.Branch.Name, a.Terminal.Id, a.Terminal.Code,
                dp.CreateProtector(TokenPurpose).Protect(a.Terminal.Id.ToString())));
        });
        app.MapPost("/api/sync/push", async (PushRequest req, SyncPushProcessor push, CancellationToken ct) =>
            ApiResponse<PushResponse>.Ok(await push.ProcessAsync(req, ct)));
        app.MapGet("/api/sync/pull", async (long cursor, int limit, SyncPullService pull, CancellationToken ct) =>
            ApiResponse<PullResponse>.Ok(await pull.PullAsync(cursor, limit, ct)));
        app.MapGet("/api/sync/transfers/incoming", async (SyncPullService pull, CancellationToken ct) =>
            ApiResponse<IReadOnlyList<StockTransfer>>.Ok(await pull.IncomingTransfersAsync(ct)));
        app.MapGet("/api/sync/stock", async (SyncPullService pull, CancellationToken ct) =>
            ApiResponse<StockSnapshotResponse>.Ok(await pull.StockSnapshotAsync(ct)));
        return app;
    }

    /// <summary>Resolves the bearer device token to its till and puts tenant, branch and till in the request's context.</summary>
    private static async Task AuthenticateAsync(HttpContext http)
    {
        var sp = http.RequestServices;
        var id = Guid.Empty;
        try { id = Guid.Parse(sp.GetRequiredService<IDataProtectionProvider>().CreateProtector(TokenPurpose)
                .Unprotect(http.Request.Headers.Authorization.ToString().Replace("Bearer ", ""))); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        var t = await sp.GetRequiredService<IAppDbContext>().Terminals.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);
        var ctx = sp.GetRequiredService<CloudContext>();
        if (t is not null) { ctx.TenantId = t.TenantId; ctx.BranchId = t.BranchId; ctx.TerminalId = t.Id; }
        if (t is null || !await sp.GetRequiredService<TerminalService>().TouchAsync(t.Id))
            throw new AppException("Device token is missing or not valid.", 401);
    }

    /// <summary>Brings the database to the current schema and seeds the plans on sale, as a cloud start does.</summary>
    public static async Task InitialiseAsync(WebApplication app)
    {
        var report = await TelsaTia.Infrastructure.DependencyInjection.InitialiseDatabaseAsync(app.Services);
        if (!report.Ok) throw new InvalidOperationException("Cloud database: " + report.Failure);
        using var scope = app.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<PackageService>().EnsureDefaultsAsync();
    }

    /// <summary>
    /// Signs up a business (owner <paramref name="email"/>, password "owner-pass") on the default
    /// plan's trial, gives the owner the till PIN 4321, adds a cashier (cashier.EMAIL, PIN 1234) at
    /// its main branch, two products to sell and one desktop till; returns the till's one-time
    /// activation code.
    /// </summary>
    public static async Task<string> SetupAsync(WebApplication app, string email)
    {
        using var scope = app.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var owner = await sp.GetRequiredService<AccountService>().RegisterAsync(
            new RegisterTenantRequest("Corner Shop", IndustryPack.Retail, "Owner", email, "owner-pass", "Main"));
        var ctx = sp.GetRequiredService<CloudContext>();
        ctx.TenantId = owner.TenantId; ctx.UserId = owner.UserId; ctx.UserName = owner.FullName;
        var branch = await sp.GetRequiredService<IAppDbContext>().Branches.SingleAsync();
        await sp.GetRequiredService<UserService>().SetPinAsync(owner.UserId, "4321");
        await sp.GetRequiredService<UserService>().CreateAsync("Cashier", "cashier." + email, UserRole.Cashier, branch.Id, null, "1234");
        foreach (var (sku, name, price) in new[] { ("TEA", "Green tea", 3.50m), ("BUN", "Sweet bun", 4.25m) })
            await sp.GetRequiredService<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = sku, Name = name, SellingPrice = price });
        return (await sp.GetRequiredService<TerminalService>().CreateDesktopAsync(branch.Id, "Till 1")).ActivationCode;
    }
}
