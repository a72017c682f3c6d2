using TelsaTia.Tests.Agent;

namespace TelsaTia.Tests.PosUi;

public class PosAssetsTests
{
    [Fact]
    public async Task The_till_serves_the_sale_screen_script_and_stylesheet_from_pos_assets()
    {
        await using var till = await TestTill.StartAsync();

        var script = await till.Http.GetAsync("/pos-assets/pos.js");
        var style = await till.Http.GetAsync("/pos-assets/pos.css");

        Assert.Equal("text/javascript", script.Content.Headers.ContentType?.MediaType);
        var js = await script.Content.ReadAsStringAsync();
        Assert.Contains("/api/pos/checkout", js);
        // Line prices and discounts and the bill discount go with the checkout, which a manager's approval sends again,
        // and fired kitchen tickets print.
        Assert.Contains("unitPrice: l.price === l.list ? null : l.price, discount: l.discount || 0", js);
        Assert.Contains("billDiscountPercent: Number($('billDiscount').value) || null", js);
        Assert.Contains("if (retry) await retry();", js);
        Assert.Contains("hw('/hw/kot'", js);
        Assert.Equal("text/css", style.Content.Headers.ContentType?.MediaType);
    }
}
