using System.Net;
using System.Net.Http.Json;
using TelsaTia.Agent;
using TelsaTia.Agent.Pages;
using TelsaTia.Agent.Sync;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Stubs.Cloud;
using TelsaTia.Tests.Agent;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.CloudSync;

/// <summary>
/// The till's own CloudClient and SyncEngine against the cloud stand-in on a loopback port, on a
/// fresh PostgreSQL database (TELSATIA_TEST_PG) with one shop set up by the stand-in's setup.
/// </summary>
public sealed class CloudSyncTests : IAsyncLifetime
{
    /// <summary>
    /// Both hosts are created in InitializeAsync before any test uses them.
    /// </summary>
    private WebApplication cloud = null!, till = null!;
    private string url = "", code = "";

    public async Task InitializeAsync()
    {
        // With TELSATIA_TEST_PG unset, the tests connect to a PostgreSQL server on the loopback
        // address.
        var pg = Environment.GetEnvironmentVariable("TELSATIA_TEST_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
        // Each test class instance gets its own database named with a fresh Guid, and port 0 lets
        // the OS choose a free port.
        cloud = CloudStandIn.Build([$"--ConnectionStrings:Cloud={pg};Database=telsatia_cloud_{Guid.NewGuid():N}", "--urls=http://127.0.0.1:0"]);
        await CloudStandIn.InitialiseAsync(cloud);
        // SetupAsync creates the one shop and returns the activation code that the till later
        // presents.
        code = await CloudStandIn.SetupAsync(cloud, "owner@corner.test");
        await cloud.StartAsync();
        // The real URL is known only after start, once the OS has bound the port.
        url = cloud.Urls.First();
        // Built and initialised but not started, so no background sync runs beside the test's.
        till = AgentHost.Build([], Path.Combine(Path.GetTempPath(), "telsatia-till-" + Guid.NewGuid().ToString("N")));
        await till.InitialiseAsync();
    }

    public async Task DisposeAsync()
    {
        // The cloud database is dropped while the host's services still exist, before the host is
        // stopped and disposed.
        using (var scope = cloud.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<TelsaTia.Infrastructure.Persistence.AppDbContext>().Database.EnsureDeletedAsync();
        await cloud.StopAsync();
        await cloud.DisposeAsync();
        await till.DisposeAsync();
    }

    /// <summary>Activates the till with the code through the Setup page, which also runs the first sync.</summary>
    private async Task ActivateAsync(WebApplication? app = null)
    {
        // With no app given, the unstarted till built in InitializeAsync is activated.
        using var scope = (app ?? till).Services.CreateScope();
        // The Setup page model is built with its dependencies from the scope, and its handler is
        // called directly rather than over HTTP.
        var setup = ActivatorUtilities.CreateInstance<SetupModel>(scope.ServiceProvider);
        (setup.CloudUrl, setup.Code) = (url, code);
        await setup.OnPostAsync(default);
    }

    [Fact]
    public async Task The_printed_code_activates_the_till_and_the_first_sync_brings_the_cashier_and_the_catalog()
    {
        await ActivateAsync();
        using var scope = till.Services.CreateScope();
        var status = till.Services.GetRequiredService<SyncStatus>();
        // LastError is passed as the failure message, so a failed first sync shows its cause.
        Assert.True(status.Online && !status.Locked, status.LastError);
        var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
        // The synced cashier must arrive with a PIN hash, or they could not sign in at the till.
        Assert.True(await db.Users.AnyAsync(u => u.FullName == "Cashier" && u.PinHash != null));
        Assert.True(await db.Products.AnyAsync(p => p.Name == "Green tea"));
    }

    [Fact]
    public async Task A_wrong_code_is_refused_with_the_clouds_message()
    {
        var ex = await Assert.ThrowsAsync<CloudException>(() =>
            till.Services.GetRequiredService<CloudClient>().ActivateAsync(url, "AAAAA-BBBBB", default));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.Status);
        Assert.Equal("Activation code is invalid or has expired.", ex.Message);
    }

    [Fact]
    public async Task A_customer_added_at_the_till_is_pushed_and_comes_back_with_the_clouds_version()
    {
        await ActivateAsync();
        using var scope = till.Services.CreateScope();
        var added = await scope.ServiceProvider.GetRequiredService<CustomerService>()
            .QuickAddAsync(new QuickCustomerRequest("Mary Lee", "0771234567", ""), default);
        // One sync round without stock pushes the customer that is waiting and pulls back what the
        // cloud stored.
        await scope.ServiceProvider.GetRequiredService<SyncEngine>().RunOnceAsync(includeStock: false, default);

        using var cloudScope = cloud.Services.CreateScope();
        var stored = await cloudScope.ServiceProvider.GetRequiredService<IAppDbContext>().Customers
            .IgnoreQueryFilters().SingleAsync(c => c.Id == added.Id);
        Assert.Equal("Mary Lee", stored.Name);
        var local = await scope.ServiceProvider.GetRequiredService<IAppDbContext>().Customers.AsNoTracking().SingleAsync(c => c.Id == added.Id);
        // The cloud's version was written back onto the till's copy, and nothing is left waiting
        // to push.
        Assert.Equal(stored.Version, local.Version);
        Assert.Equal(0, till.Services.GetRequiredService<SyncStatus>().Pending);
    }

    [Fact]
    public async Task The_Setup_page_shows_a_refused_code_activates_with_the_printed_one_and_the_worker_pushes_on_its_interval()
    {
        // A five-second interval lets the started worker push the new customer while the test
        // waits.
        await using var started = await TestTill.StartAsync(c => c.SyncIntervalSeconds = 5);
        var refused = await started.PostFormAsync("/Setup", ("CloudUrl", url), ("Code", "AAAAA-BBBBB"));
        Assert.Contains("Activation code is invalid or has expired.", await refused.Content.ReadAsStringAsync());
        // The printed code activates the till, and Setup redirects to Login, which then lists the
        // synced cashier.
        Assert.Equal("/Login", (await started.PostFormAsync("/Setup", ("CloudUrl", url), ("Code", code))).Headers.Location?.OriginalString);
        Assert.Contains("Cashier", await started.Http.GetStringAsync("/Login"));

        Guid added, owner;
        using (var scope = started.App.Services.CreateScope())
        {
            owner = (await scope.ServiceProvider.GetRequiredService<IAppDbContext>().Users.SingleAsync(u => u.Role == UserRole.Owner)).Id;
            added = (await scope.ServiceProvider.GetRequiredService<CustomerService>().QuickAddAsync(new QuickCustomerRequest("Mary Lee", "0771234567", ""), default)).Id;
        }
        // The owner signs in with their PIN, and the owner-only Settings page opens.
        await started.LoginAsync(owner, "4321");
        Assert.Equal(HttpStatusCode.OK, (await started.Http.GetAsync("/Settings")).StatusCode);
        using var cloudScope = cloud.Services.CreateScope();
        var customers = cloudScope.ServiceProvider.GetRequiredService<IAppDbContext>().Customers.IgnoreQueryFilters();
        // Polls every 100 ms, for up to 20 seconds, until the worker's push lands the customer in
        // the cloud.
        for (var i = 0; i < 200 && !await customers.AnyAsync(c => c.Id == added); i++) await Task.Delay(100);
        Assert.True(await customers.AnyAsync(c => c.Id == added));
    }

    /// <summary>A started till (its worker waiting), activated, with the stand-in's cashier signed in.</summary>
    private async Task<TestTill> SignedInTillAsync()
    {
        // With a 600-second interval, the worker's timed rounds keep out of the test, which runs
        // its own sync rounds.
        var started = await TestTill.StartAsync(c => c.SyncIntervalSeconds = 600);
        await ActivateAsync(started.App);
        using var scope = started.App.Services.CreateScope();
        var cashier = await scope.ServiceProvider.GetRequiredService<IAppDbContext>().Users.SingleAsync(u => u.FullName == "Cashier");
        // The cashier that CloudStandIn sets up signs in with PIN 1234.
        await started.LoginAsync(cashier.Id, "1234");
        return started;
    }

    [Fact]
    public async Task A_quotation_saved_at_the_till_reaches_the_cloud_on_the_next_sync()
    {
        await using var started = await SignedInTillAsync();
        using var scope = started.App.Services.CreateScope();
        // Each post carries a fresh FormToken; the lines field asks for three of SKU TEA.
        await started.PostFormAsync("/Pos/Docs?handler=Quote", ("FormToken", Guid.NewGuid().ToString()), ("Lines", "TEA, 3"), ("ValidDays", "14"));
        await scope.ServiceProvider.GetRequiredService<SyncEngine>().RunOnceAsync(includeStock: false, default);

        using var cloudScope = cloud.Services.CreateScope();
        var quote = await cloudScope.ServiceProvider.GetRequiredService<IAppDbContext>().Quotations.IgnoreQueryFilters().Include(q => q.Lines).SingleAsync();
        Assert.Equal(3, quote.Lines.Single().Quantity);
    }

    [Fact]
    public async Task After_a_sale_is_pushed_and_the_next_pull_the_till_holds_one_stock_figure_the_clouds()
    {
        await using var started = await SignedInTillAsync();
        using var scope = started.App.Services.CreateScope();
        var tea = await scope.ServiceProvider.GetRequiredService<IAppDbContext>().Products.SingleAsync(p => p.Sku == "TEA");
        await started.Http.PostAsJsonAsync("/api/pos/shift/open", new OpenShiftRequest(0), JsonDefaults.Options);
        // Two teas are sold with 7 in cash, against a shift opened with no float.
        await started.Http.PostAsJsonAsync("/api/pos/checkout", new CheckoutRequest(Guid.CreateVersion7(), SaleKind.Sale, null, OrderType.Sale,
            null, null, null, null, null, null, [new CheckoutLineRequest(tea.Id, 2, null)], [new CheckoutPaymentRequest(PaymentMethod.Cash, 7, null)]), JsonDefaults.Options);
        await scope.ServiceProvider.GetRequiredService<SyncEngine>().RunOnceAsync(includeStock: false, default);

        using var cloudScope = cloud.Services.CreateScope();
        var clouds = await cloudScope.ServiceProvider.GetRequiredService<IAppDbContext>().StockBalances.IgnoreQueryFilters().SingleAsync(b => b.ProductId == tea.Id);
        var scan = await started.Http.GetFromJsonAsync<ApiResponse<ProductLookupDto>>("/api/pos/products/scan/TEA", JsonDefaults.Options);
        // The cloud shows -2 after the push, and the till's scan reports the same -2.
        Assert.Equal((-2m, -2m), (clouds.OnHand, scan!.Data!.OnHand));
    }

    [Fact]
    public async Task The_workers_first_round_after_activation_brings_the_clouds_stock_over_the_tills_own_figure()
    {
        // Stock of 10 is added in the cloud before the till exists, so the first sync after
        // activation must bring it down.
        using (var cloudScope = cloud.Services.CreateScope())
        {
            var db = cloudScope.ServiceProvider.GetRequiredService<IAppDbContext>();
            var tea = await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Name == "Green tea");
            var branch = await db.Branches.IgnoreQueryFilters().SingleAsync();
            db.StockBalances.Add(new StockBalance { TenantId = tea.TenantId, BranchId = branch.Id, ProductId = tea.Id, OnHand = 10 });
            await db.SaveChangesAsync();
        }
        // A long interval: the worker has looked once, found the till not activated, and waits.
        await using var started = await TestTill.StartAsync(c => c.SyncIntervalSeconds = 600);
        await ActivateAsync(started.App);
        using var scope = started.App.Services.CreateScope();
        var balances = scope.ServiceProvider.GetRequiredService<IAppDbContext>().StockBalances;
        // The till's own figure is overwritten to 3, and exactly one balance row must exist for
        // it.
        Assert.Equal(1, await balances.ExecuteUpdateAsync(b => b.SetProperty(x => x.OnHand, 3)));

        // TriggerNow wakes the waiting worker without waiting out its 600-second interval.
        started.App.Services.GetRequiredService<SyncStatus>().TriggerNow();
        // Waits up to ten seconds, in 100 ms steps, while the overwritten figure of 3 is still
        // there.
        for (var i = 0; i < 100 && await balances.AnyAsync(b => b.OnHand == 3); i++) await Task.Delay(100);
        Assert.Equal(10, await balances.AsNoTracking().Select(b => b.OnHand).SingleAsync());
    }
}
