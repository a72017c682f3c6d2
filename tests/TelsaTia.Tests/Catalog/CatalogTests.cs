/*
 * Checks the back-office catalog services against a shop made by StockTests.ShopWithTeaAsync,
 * which returns the cloud host, the main branch id and the tea product id. Each test gets services
 * from the cloud host and asserts both what is accepted and what is refused with AppException.
 * Tests cover category depth, unit and tax filing, style variants, price runs and price-sheet
 * imports, barcodes and labels, recipe production, and scale barcode profiles. Each test uses its
 * own shop, so a count such as the number of price changes covers only that test's calls.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Masters;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Features;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Inventory;

namespace TelsaTia.Tests.Catalog;

public class CatalogTests
{
    [Fact]
    public async Task A_product_files_under_its_sub_categorys_parent_takes_its_unit_and_tax_and_keeps_its_SKU_unique()
    {
        var (cloud, _, _) = await StockTests.ShopWithTeaAsync();
        // The shop is held in a discard so that await using disposes it when the test ends.
        await using var __ = cloud;
        var categories = cloud.Get<CategoryService>();
        var drinks = await categories.SaveAsync(new CategoryEdit { Name = "Drinks" });
        var hot = await categories.SaveAsync(new CategoryEdit { Name = "Hot", ParentId = drinks });
        // Categories nest only two levels deep, so a child of the sub-category "Hot" is refused.
        await Assert.ThrowsAsync<AppException>(() => categories.SaveAsync(new CategoryEdit { Name = "Deeper", ParentId = hot }));
        var cup = await cloud.Get<UnitService>().SaveAsync(new UnitEdit { Code = "CUP", Name = "Cup" });
        var tax = await cloud.Get<TaxService>().SaveAsync(new TaxEdit { Code = "vat10", Name = "VAT 10", Rate = 10 });

        var products = cloud.Get<ProductAdminService>();
        await products.SaveAsync(new ProductEditModel { Sku = "COF", Name = "Coffee", SubCategoryId = hot, UnitId = cup, TaxId = tax,
            SellingPrice = 110, EntryBasis = PriceBasis.IncludingTax });
        // A second product with the same SKU is refused.
        await Assert.ThrowsAsync<AppException>(() => products.SaveAsync(new ProductEditModel { Sku = "COF", Name = "Coffee again" }));
        // The tax is edited by its Id and its rate moves from 10 to 12; the listing below shows
        // the new rate but keeps the price of 100.
        await cloud.Get<TaxService>().SaveAsync(new TaxEdit { Id = tax, Code = "VAT10", Name = "VAT 12", Rate = 12 });

        var coffee = Assert.Single((await products.ListAsync("coffee", null, false, 1)).Items);
        // Filed under "Hot" alone, the product also reports its parent "Drinks". Its unit shows as
        // "cup", the price is still the pre-tax 100, and the tax rate is read from the edited tax.
        Assert.Equal(("Drinks", "Hot", "cup", 100m, 12m), (coffee.Category, coffee.SubCategory, coffee.Unit, coffee.SellingPrice, coffee.TaxRate));
    }

    [Fact]
    public async Task A_style_makes_one_variant_per_size_and_colour_once_and_prices_them_by_size()
    {
        var (cloud, _, tea) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        var style = await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "TEE", Name = "Tee", IsStyle = true, CostPrice = 4, SellingPrice = 10 });
        var variants = cloud.Get<VariantService>();
        // Tea is not a style, so generating variants on it is refused.
        await Assert.ThrowsAsync<AppException>(() => variants.GenerateAsync(tea, new VariantGenerateRequest { Sizes = "S" }));

        // Two sizes times one colour make two variants, and none are skipped.
        Assert.Equal(new VariantGenerateResult(2, 0), await variants.GenerateAsync(style, new VariantGenerateRequest { Sizes = "S, XL=+2", Colours = "Red" }));
        // The same size and colour names in other letter case match the existing variants, so
        // nothing is created and two are reported as already there.
        Assert.Equal(new VariantGenerateResult(0, 2), await variants.GenerateAsync(style, new VariantGenerateRequest { Sizes = "s, xl", Colours = "red" }));
        // The bulk price changes only the one XL variant.
        Assert.Equal(1, await variants.BulkPriceAsync(style, "XL", null, 15, PriceBasis.ShopDefault));
        var view = await variants.GetAsync(style);
        // S keeps the style's selling price of 10, and XL carries the bulk price of 15.
        Assert.Equal([("TEE-RED-S", 10m), ("TEE-RED-XL", 15m)], view.Variants.Select(v => (v.Sku, v.Price)));
    }

    [Fact]
    public async Task A_price_run_raises_and_rounds_a_branch_price_shows_at_the_till_and_a_price_sheet_with_a_bad_row_changes_nothing()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var pricing = cloud.Get<PriceUpdateService>();
        // The shop has only tea, so a 10% rise rounded to the rupee changes one product, and the
        // run is labelled "price +10%".
        var run = await pricing.ApplyAsync(new PriceRunRequest(new PriceScope(), PriceTarget.Selling, PriceChangeMode.PercentUp, 10, PriceRounding.ToRupee));
        Assert.Equal((1, "price +10%"), (run.Changed, run.Label));
        await Assert.ThrowsAsync<AppException>(() => pricing.ApplyAsync(new PriceRunRequest(new PriceScope(), PriceTarget.Selling, PriceChangeMode.Set, 1)));

        // A branch price of 5 for the main branch is what the lookup at that branch returns.
        await pricing.ApplyAsync(new PriceRunRequest(new PriceScope(), PriceTarget.Branch, PriceChangeMode.Set, 5, BranchId: main));
        Assert.Equal(5, (await cloud.Get<ProductLookupService>().ByBarcodeAsync("TEA", main))!.Price);

        var bad = await pricing.ImportPricesAsync("sku,new_price\nTEA,4.5\nNOPE,1\n", dryRun: false, null);
        Assert.Equal(3, Assert.Single(bad.Errors).Line);
        await pricing.ImportPricesAsync("sku,new_price\nTEA,4.5\n", dryRun: false, null);
        Assert.Equal(4.5m, (await cloud.Get<AppDbContext>().Products.SingleAsync(p => p.Id == tea)).SellingPrice);
        // Three price changes are recorded: the +10% run, the branch price and the clean import;
        // the refused run and the bad sheet add none.
        Assert.Equal(3, await cloud.Get<AppDbContext>().PriceChanges.CountAsync());
    }

    [Fact]
    public async Task Barcodes_belong_to_one_product_and_labels_show_the_shelf_price_and_a_store_code_for_the_rest()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var products = cloud.Get<ProductAdminService>();
        var milk = await products.SaveAsync(new ProductEditModel { Sku = "MILK", Name = "Milk", SellingPrice = 100, TaxRate = 10, Barcodes = "4790001, 4790002" });
        // Barcode 4790002 already belongs to milk, so another product cannot take it.
        await Assert.ThrowsAsync<AppException>(() => products.SaveAsync(new ProductEditModel { Sku = "CREAM", Name = "Cream", Barcodes = "4790002" }));
        Assert.Equal(milk, (await cloud.Get<ProductLookupService>().ByBarcodeAsync("4790002", main))?.Id);

        var labels = cloud.Get<LabelService>();
        Assert.Equal(tea, Assert.Single(await labels.ListAsync(new LabelQuery(OnlyWithoutBarcode: true))).ProductId);
        // Of the two products, only tea lacks a barcode, so one internal code is assigned.
        Assert.Equal(1, await labels.AssignInternalAsync([tea, milk]));
        var rows = await labels.ListAsync(new LabelQuery());
        // Tea shows its new store code CP00000001 at 3.5. Milk shows its first barcode, with a
        // shelf price of 110: its price of 100 plus 10% tax.
        Assert.Equal([("CP00000001", 3.5m), ("4790001", 110m)], rows.Select(r => (r.Barcode, r.ShelfPrice)));
    }

    [Fact]
    public async Task Production_issues_the_ingredients_makes_the_product_at_their_cost_and_refuses_what_the_shelf_lacks()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        // The shop's settings are saved with the Restaurant pack and its presets before the recipe
        // is made.
        await cloud.Get<SettingsService>().SaveAsync("Corner Cafe", IndustryPack.Restaurant, IndustryPresets.For(IndustryPack.Restaurant), false, "LKR", "");
        var iced = await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "ICED", Name = "Iced tea", SellingPrice = 3 });
        var recipes = cloud.Get<RecipeService>();
        // One batch yields 4 iced teas and uses 2 teas.
        var recipe = await recipes.SaveAsync(new RecipeEditModel { ProductSku = "ICED", Name = "Iced tea jug", Yield = 4, Ingredients = "TEA, 2" });

        var made = await recipes.ProduceAsync(recipe, main, 2, null);
        // Two batches make 8 iced teas from 4 teas at a total cost of 8, which is 1 per unit.
        Assert.Equal((8m, 1m, 8m), (made.Produced, made.UnitCost, made.TotalCost));
        Assert.Equal(6, await StockTests.OnHandAsync(cloud, main, tea));
        Assert.Equal(8, await StockTests.OnHandAsync(cloud, main, iced));
        // Four batches would need 8 teas, and only the 6 left on the shelf are held, so production
        // is refused.
        await Assert.ThrowsAsync<AppException>(() => recipes.ProduceAsync(recipe, main, 4, null));
        Assert.Equal(1m, await recipes.ApplyCostAsync(recipe));
    }

    [Fact]
    public async Task A_scale_label_is_read_by_its_profile_into_the_weighed_product_and_its_weight()
    {
        var (cloud, main, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        await cloud.Get<SettingsService>().SaveAsync("Corner Grocer", IndustryPack.Grocery, IndustryPresets.For(IndustryPack.Grocery), false, "LKR", "");
        await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "00123", Name = "Cheese", SellingPrice = 20, IsWeighed = true });
        var profiles = cloud.Get<ScaleBarcodeProfileService>();
        var layout = new ScaleBarcodeProfileEdit { Name = "Scale", Prefix = "2", PluStart = 1, PluLength = 5, ValueStart = 7, ValueLength = 5,
            ValueKind = ScaleBarcodeValueKind.Weight, ValueDecimals = 3, HasCheckDigit = true, TotalLength = 12 };
        // Prefix, five PLU digits, one gap digit, five value digits and a check digit make 13
        // characters, so a total length of 12 is refused.
        await Assert.ThrowsAsync<AppException>(() => profiles.SaveAsync(layout));
        layout.TotalLength = 13;
        await profiles.SaveAsync(layout);

        var lookup = cloud.Get<ProductLookupService>();
        // PLU "00123" matches Cheese's SKU, and the digits "01250" with three decimals read as
        // 1.250.
        var cheese = await lookup.ByBarcodeAsync("2001230012502", main);
        Assert.Equal(("Cheese", 1.25m), (cheese?.Name, cheese?.ScannedQuantity));
        Assert.Null(await lookup.ByBarcodeAsync("2001230012503", main));   // wrong check digit
        Assert.Equal(["Cheese"], (await lookup.SearchAsync(new("chee"), main)).Items.Select(p => p.Name));
    }
}
