using TelsaTia.Contracts;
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
        var token = Guid.NewGuid().ToString();

        var bad = await shop.Till.PostFormAsync("/Pos/Docs?handler=Quote", ("FormToken", token), ("Lines", "TEA"), ("ValidDays", "14"));
        Assert.Contains("Line 1: write it as", await bad.Content.ReadAsStringAsync());
        await shop.Till.PostFormAsync("/Pos/Docs?handler=Quote", ("FormToken", token), ("Lines", "TEA, 3"), ("ValidDays", "14"));
        var again = await shop.Till.PostFormAsync("/Pos/Docs?handler=Quote", ("FormToken", token), ("Lines", "TEA, 3"), ("ValidDays", "14"));
        Assert.Contains("already saved", await shop.Till.Http.GetStringAsync(again.Headers.Location!.OriginalString));

        await shop.Till.PostFormAsync("/Pos/Docs?handler=Invoice", ("FormToken", Guid.NewGuid().ToString()), ("Lines", "4001, 1"), ("PayMethod", "Cash"));
        using var scope = shop.Till.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        Assert.Equal(1, await db.Quotations.CountAsync());
        Assert.Equal(9, await db.StockBalances.Where(b => b.ProductId == shop.Tea).SumAsync(b => b.OnHand));
    }
}
