using System.Net.Http.Json;
using TelsaTia.Agent;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Sync;
using TelsaTia.Contracts;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Accounts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

/// <summary>
/// A till activated for a shop made on the cloud's services, with the cloud's first pull applied
/// the way its first sync applies it: a cashier (PIN 1111), a manager (PIN 2222) and Green tea
/// (3.50, barcode 4001, ten in stock), and a
/// customer, Dina Stores, allowed 100 on credit.
/// </summary>
public sealed class SyncedTill : IAsyncDisposable
{
    public required Cloud Cloud { get; init; }
    public required TestTill Till { get; init; }
    public Guid Cashier { get; init; }
    public Guid Manager { get; init; }
    public Guid Tea { get; init; }
    /// <summary>A customer with a credit limit of 100.</summary>
    public Guid Account { get; init; }

    public static async Task<SyncedTill> StartAsync(IndustryPack pack = IndustryPack.Retail, string? package = null)
    {
        var cloud = await Cloud.StartAsync();
        await cloud.RegisterAsync(pack: pack, package: package);
        var branch = await cloud.Get<AppDbContext>().Branches.SingleAsync();
        cloud.Context.BranchId = branch.Id;
        var users = cloud.Get<UserService>();
        await users.CreateAsync("Cara Cashier", "cara@corner.test", UserRole.Cashier, branch.Id, null, "1111");
        await users.CreateAsync("Max Manager", "max@corner.test", UserRole.Manager, branch.Id, null, "2222");
        var tea = await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "TEA", Name = "Green tea", CostPrice = 2, SellingPrice = 3.5m, Barcodes = "4001" });
        await cloud.Get<StockAdjustmentService>().CreateAsync(new StockAdjustmentRequest(branch.Id, AdjustmentReason.OpeningStock, null, null, [new StockAdjustmentLineRequest(tea, 10, 2)]));
        var account = await cloud.Get<TelsaTia.Application.Masters.CustomerAdminService>().SaveAsync(new() { Name = "Dina Stores", Phone = "0771234567", CreditLimit = 100 });
        var code = await cloud.Get<TerminalService>().CreateDesktopAsync(branch.Id, "Front");
        var till = (await cloud.Get<TerminalService>().ActivateAsync(new ActivateTerminalRequest(code.ActivationCode, "test", "1"))).Terminal;
        cloud.Context.TerminalId = till.Id;

        var tillHost = await TestTill.StartAsync(c => (c.TenantId, c.TenantName, c.BranchId, c.BranchCode, c.BranchName, c.TerminalId, c.TerminalCode)
            = (branch.TenantId, "Corner Shop", branch.Id, branch.Code, branch.Name, till.Id, till.Code));
        tillHost.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = "sealed");
        var ids = await cloud.Get<AppDbContext>().Users.ToDictionaryAsync(u => u.Role, u => u.Id);
        var shop = new SyncedTill { Cloud = cloud, Till = tillHost, Cashier = ids[UserRole.Cashier], Manager = ids[UserRole.Manager], Tea = tea, Account = account };
        await shop.PullAsync();
        return shop;
    }

    /// <summary>Brings the cloud's changes since the till's cursor, and the transfers on their way to it, as a sync round does.</summary>
    public async Task PullAsync()
    {
        using var scope = Till.App.Services.CreateScope();
        var changes = scope.ServiceProvider.GetRequiredService<ChangeApplier>();
        var pull = Cloud.Get<SyncPullService>();
        await changes.ApplyAsync(await pull.PullAsync(await changes.GetCursorAsync(), SyncPullService.MaxBatch));
        await scope.ServiceProvider.GetRequiredService<IncomingTransferApplier>().ApplyAsync(await pull.IncomingTransfersAsync());
    }

    /// <summary>Calls the till's API and unwraps its envelope; a refusal comes back as its message.</summary>
    public async Task<(T? Data, string? Message)> ApiAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options) };
        var res = await (await Till.Http.SendAsync(req)).Content.ReadFromJsonAsync<ApiResponse<T>>(JsonDefaults.Options);
        return (res!.Data, res.Message);
    }

    public async ValueTask DisposeAsync()
    {
        await Till.DisposeAsync();
        await Cloud.DisposeAsync();
    }
}
