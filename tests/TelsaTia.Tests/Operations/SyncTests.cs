/*
 * Tests offline sync between a SQLite till and a PostgreSQL cloud twinned to it. Both get the same
 * extra branch, terminal, product and opening stock. The till sends a transfer offline into its
 * outbox, and the cloud's SyncPushProcessor applies it, rejects a receive for an unknown transfer,
 * and answers a resend as a duplicate. The test then checks the sync monitor's view of the till
 * and its failure list, and runs the licence migration for a tenant created after start-up.
 */
using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Sync;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Infrastructure.Persistence.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Operations;

public class SyncTests
{
    [Fact]
    public async Task A_transfer_sent_offline_is_queued_then_replayed_once_by_the_cloud_which_shows_the_till_and_licences_the_tenant()
    {
        await using var till = await OpsHost.StartAsync(HostRole.Agent);
        await using var cloud = await OpsHost.StartAsync(HostRole.Cloud, postgres: true, twin: till);
        // These objects only supply ids and values. Each host gets fresh copies below that share
        // them.
        var west = new Branch { Code = "WEST", Name = "West" };
        var terminal = new Terminal { Code = "T1", Name = "Till 1", BranchId = till.Branch.Id, ActivatedAtUtc = till.Clock.UtcNow };
        var tea = new Product { Sku = "TEA", Name = "Tea", CostPrice = 2m };
        // Both contexts are pointed at the till's branch and terminal before anything is written.
        foreach (var h in new[] { till, cloud })
        {
            (h.Ctx.BranchId, h.Ctx.TerminalId) = (till.Branch.Id, terminal.Id);
            await h.RunAsync<IAppDbContext>(async db =>
            {
                db.Branches.Add(new Branch { Id = west.Id, Code = west.Code, Name = west.Name });
                db.Terminals.Add(new Terminal { Id = terminal.Id, Code = terminal.Code, Name = terminal.Name, BranchId = terminal.BranchId, ActivatedAtUtc = terminal.ActivatedAtUtc });
                db.Products.Add(new Product { Id = tea.Id, Sku = tea.Sku, Name = tea.Name, CostPrice = tea.CostPrice });
                await db.SaveChangesAsync();
            });
            // Each side gets 10 tea as opening stock at Main, so the cloud has stock to apply a
            // send of 3.
            await h.RunAsync<StockAdjustmentService>(a => a.CreateAsync(new StockAdjustmentRequest(till.Branch.Id, AdjustmentReason.OpeningStock, null, "opening",
                [new StockAdjustmentLineRequest(tea.Id, 10, 2m)])));
        }

        var tillRef = await till.RunAsync<OfflineDocService, string>(d => d.SendTransferAsync(
            new TransferRequest(null, till.Branch.Id, west.Id, DateOnly.FromDateTime(till.Clock.UtcNow), null, [new TransferLineInput(tea.Id, 3)])));
        Assert.Equal("TRN-MAIN-T1-000001", tillRef);
        var queued = await till.RunAsync<OfflineDocService, IReadOnlyList<QueuedDocument>>(d => d.QueuedAsync());
        Assert.Equal(("doc.transfer.send", tillRef, "Pending"), (queued.Single().Type, queued.Single().TillRef, queued.Single().Status));

        // Rebuilds the queued outbox row as the PushMessage the till would send, parsing its
        // stored payload back into JSON.
        var msg = await till.RunAsync<IAppDbContext, PushMessage>(async db =>
        {
            var o = await db.OutboxMessages.SingleAsync(m => m.Type == "doc.transfer.send");
            return new PushMessage(o.Id, o.Type, o.AggregateId, o.CreatedAtUtc, JsonDocument.Parse(o.PayloadJson).RootElement);
        });
        // A receive command for a random transfer id, which the cloud answers Rejected.
        var bad = new PushMessage(Guid.NewGuid(), "doc.transfer.receive", Guid.NewGuid(), msg.CreatedAtUtc,
            JsonSerializer.SerializeToElement(new TransferReceiveCommand(Guid.NewGuid(), "TRN-X", new ReceiveTransferRequest(Guid.NewGuid(), default, null, []))));
        var push = new PushRequest("1.0.1", [msg, bad], 0, 0, 0, null);
        var first = await cloud.RunAsync<SyncPushProcessor, PushResponse>(p => p.ProcessAsync(push));
        Assert.Equal([PushStatus.Applied, PushStatus.Rejected], first.Results.Select(r => r.Status));
        // Sending the same message id again is answered Duplicate, and the cloud still holds a
        // single transfer, InTransit.
        var resent = await cloud.RunAsync<SyncPushProcessor, PushResponse>(p => p.ProcessAsync(push with { Messages = [msg] }));
        Assert.Equal(PushStatus.Duplicate, resent.Results.Single().Status);
        Assert.Equal(TransferStatus.InTransit, await cloud.RunAsync<IAppDbContext, TransferStatus>(db => db.StockTransfers.Select(t => t.Status).SingleAsync()));

        var overview = await cloud.RunAsync<SyncMonitorService, SyncOverview>(m => m.OverviewAsync());
        Assert.Equal(("T1", true, "catching up"), (overview.Tills.Single().Code, overview.Tills.Single().Online, overview.Tills.Single().Health));
        Assert.Equal("doc.transfer.receive", overview.Failures.Single().Type);
        // Resolving the rejected message, with an empty note, clears it from the failure list.
        await cloud.RunAsync<SyncMonitorService>(m => m.ResolveAsync(overview.Failures.Single().Id, ""));
        Assert.Empty((await cloud.RunAsync<SyncMonitorService, SyncOverview>(m => m.OverviewAsync())).Failures);

        // The tenant came after the first start, so the licence migration gives it one when it runs.
        await cloud.RunAsync<IServiceProvider>(sp => sp.GetServices<IDataMigration>().OfType<GrandfatherExistingTenants>().Single()
            .RunAsync(sp.GetRequiredService<AppDbContext>(), SqlDialect.PostgreSql, default));
        // The migration is taken from the IDataMigration registrations and run by hand with the
        // cloud's context and the PostgreSQL dialect, after which a licence row exists.
        Assert.True(await cloud.RunAsync<IAppDbContext, bool>(db => db.TenantLicenses.AnyAsync()));
    }
}
