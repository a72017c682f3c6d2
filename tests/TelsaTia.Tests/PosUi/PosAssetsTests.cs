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
        Assert.Contains("/api/pos/checkout", await script.Content.ReadAsStringAsync());
        Assert.Equal("text/css", style.Content.Headers.ContentType?.MediaType);
    }
}
