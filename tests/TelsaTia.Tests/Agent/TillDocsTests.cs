/*
 * Posts the till's document forms (quotation, invoice, goods received, transfer out and transfer
 * receipt) and checks the till's stock and outbox afterwards. Each form carries a FormToken, and
 * the first test reposts one token to check that a document is saved only once for it. The second
 * test prepares a supplier and an incoming transfer on the cloud, then pulls them to the till
 * before the manager uses them.
 */
using TelsaTia.Application.Admin;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Masters;
using TelsaTia.Contracts;
using TelsaTia.Domain.Inventory;
using TelsaTia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class TillDocsTests
{
    [Fact]
    public async Task A_quotation_and_an_invoice_are_made_once_per_form_and_a_bad_line_is_shown_on_the_form()
    {
        await using var shop = await SyncedTill.StartAsync();
        await shop.Till.LoginAsync(shop.Cashier, "1111");
        await shop.ApiAsync<ShiftDto>(HttpMethod.Post, "/api/pos/shift/open", new OpenShiftRequest(20));
        // The same token is used for all three quotation posts below.
        var token = Guid.NewGuid().ToString();

        var bad = await shop.Till.PostFormAsync("/Pos/Docs?handler=Quote", ("FormToken", token), ("Lines", "TEA"), ("ValidDays", "14"));
        Assert.Contains("Line 1: write it as", await bad.Content.ReadAsStringAsync());
        await shop.Till.PostFormAsync("/Pos/Docs?handler=Quote", ("FormToken", token), ("Lines", "TEA, 3"), ("ValidDays", "14"));
        // Reposting the same token with a valid line redirects to a page that says the quotation
        // was already saved. Only one quotation exists at the end.
        var again = await shop.Till.PostFormAsync("/Pos/Docs?handler=Quote", ("FormToken", token), ("Lines", "TEA, 3"), ("ValidDays", "14"));
        Assert.Contains("already saved", await shop.Till.Http.GetStringAsync(again.Headers.Location!.OriginalString));

        // Sells one tea by its barcode, 4001, on a new token, which takes stock from 10 to 9.
        await shop.Till.PostFormAsync("/Pos/Docs?handler=Invoice", ("FormToken", Guid.NewGuid().ToString()), ("Lines", "4001, 1"), ("PayMethod", "Cash"));
        using var scope = shop.Till.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        Assert.Equal(1, await db.Quotations.CountAsync());
        Assert.Equal(9, await db.StockBalances.Where(b => b.ProductId == shop.Tea).SumAsync(b => b.OnHand));
    }

    [Fact]
    public async Task Goods_from_a_synced_supplier_a_transfer_out_and_one_arriving_short_each_move_the_tills_stock()
    {
        // The GROWTH package is used for this shop.
        await using var shop = await SyncedTill.StartAsync(package: "GROWTH");
        var cloud = shop.Cloud;
        var supplier = await cloud.Get<SupplierService>().SaveAsync(new SupplierEdit { Name = "Leaf Traders" });
        await cloud.Get<BranchService>().CreateAsync("B2", "Harbour", null, null);
        var main = cloud.Context.BranchId!.Value;
        var harbour = (await cloud.Get<AppDbContext>().Branches.SingleAsync(b => b.Code == "B2")).Id;
        // Gives the Harbour branch opening stock of 5 on the cloud, then sends 3 from Harbour to
        // the main branch. PullAsync brings the supplier and the incoming transfer down to the
        // till.
        await cloud.Get<StockAdjustmentService>().CreateAsync(new StockAdjustmentRequest(harbour, AdjustmentReason.OpeningStock, null, null, [new StockAdjustmentLineRequest(shop.Tea, 5, 2)]));
        var transfers = cloud.Get<StockTransferService>();
        var sent = await transfers.SaveDraftAsync(new TransferRequest(null, harbour, main, DateOnly.FromDateTime(DateTime.UtcNow), null, [new TransferLineInput(shop.Tea, 3)]));
        await transfers.SendAsync(sent);
        await shop.PullAsync();
        await shop.Till.LoginAsync(shop.Manager, "2222");

        // Goods received add 6 teas at a cost of 2. The transfer out sends 1 to Harbour.
        await shop.Till.PostFormAsync("/Pos/Docs?handler=Grn", ("FormToken", Guid.NewGuid().ToString()), ("SupplierId", supplier.ToString()), ("Lines", "TEA, 6, 2"));
        await shop.Till.PostFormAsync("/Pos/Docs?handler=Transfer", ("FormToken", Guid.NewGuid().ToString()), ("ToBranchId", harbour.ToString()), ("Lines", "TEA, 1"));
        var form = await shop.Till.Http.GetStringAsync("/Pos/Docs?tab=receive");
        // Reads the transfer line's id from the name of its qty[...] input on the receive tab. The
        // receipt posts need that id as their field key.
        var line = System.Text.RegularExpressions.Regex.Match(form, "name=\"qty\\[([^\\]]+)\\]\"").Groups[1].Value;
        // Receives 2 of the 3 sent, with a reason given for the short line.
        var received = await shop.Till.PostFormAsync("/Pos/Docs?handler=Receive&tab=receive", ("FormToken", Guid.NewGuid().ToString()), ("transferId", sent.ToString()),
            ($"qty[{line}]", "2"), ($"reason[{line}]", "one broken"));
        Assert.Contains("Transfer received", await shop.Till.Http.GetStringAsync(received.Headers.Location!.OriginalString));

        using var check = shop.Till.App.Services.CreateScope();
        var db = check.ServiceProvider.GetRequiredService<AppDbContext>();
        // Main branch stock is 10 opening, plus 6 received from the supplier, less 1 sent out,
        // plus 2 arriving, which gives 17.
        Assert.Equal(10 + 6 - 1 + 2, await db.StockBalances.Where(b => b.ProductId == shop.Tea && b.BranchId == main).SumAsync(b => b.OnHand));
        // Three doc. outbox messages are expected after the three document posts above.
        Assert.Equal(3, await db.OutboxMessages.CountAsync(m => m.Type.StartsWith("doc.")));
    }
}
