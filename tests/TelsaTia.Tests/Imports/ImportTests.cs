/*
 * Tests the CSV import service on the one-product shop that StockTests builds. A product file with
 * one bad row is refused as a whole, and a dry run catches a new barcode given to two new
 * products. The product, barcode and opening-stock templates then build products and stock at
 * Main. A second test imports the customer and supplier templates, checks their codes, and checks
 * that a row with an unknown kind is reported. Each import takes a fresh ImportService from its
 * own scope.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Imports;
using TelsaTia.Application.Masters;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Inventory;

namespace TelsaTia.Tests.Imports;

public class ImportTests
{
    [Fact]
    public async Task A_product_file_with_a_bad_row_is_refused_whole_and_the_templates_bring_products_barcodes_and_opening_stock()
    {
        var (cloud, main, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        ImportService Import() => cloud.Get<ImportService>();   // a new scope per call, as each request gets one
        var bad = await Import().ImportProductsAsync(ImportService.ProductTemplate + "3001,Mystery,Household,,crate,VAT,1,2,,,no,,yes\n", dryRun: false);
        Assert.Equal((4, 0), (Assert.Single(bad.Errors).Line, bad.Created));
        Assert.Equal(1, await cloud.Get<AppDbContext>().Products.CountAsync());

        // A dry run, like the import, refuses a new barcode given to two new products.
        var clash = await Import().ImportProductsAsync(ImportService.ProductTemplate.Replace("220,,,", "220,,4791234567890,"), dryRun: true);
        Assert.Equal(3, Assert.Single(clash.Errors).Line);
        // Once nothing is refused, both template products are created. The barcode template then
        // adds one barcode.
        Assert.Equal(2, (await Import().ImportProductsAsync(ImportService.ProductTemplate, dryRun: false)).Created);
        Assert.Equal(1, (await Import().ImportBarcodesAsync(ImportService.BarcodeTemplate, dryRun: false)).Created);
        // One opening-stock row names a product by barcode and the other by SKU 2001 with a
        // fractional quantity. Both resolve, as the on-hand checks below show (48 for soap, 12.5
        // for rice).
        var stock = await Import().ImportOpeningStockAsync(main, "sku_or_barcode,quantity,unit_cost\n4791234567906,48,95\n2001,12.5,180\n", dryRun: false);
        Assert.NotNull(stock.DocumentNo);

        var db = cloud.Get<AppDbContext>();
        var soap = await db.Products.SingleAsync(p => p.Sku == "1001");
        var rice = await db.Products.SingleAsync(p => p.Sku == "2001");
        // The category text in the template becomes a Household category row linked to soap, and
        // soap's tax rate reads back as 18.
        Assert.Equal(("Household", 18m), ((await db.Categories.SingleAsync(c => c.Id == soap.CategoryId)).Name, soap.TaxRate));
        Assert.Equal((48m, 12.5m), (await StockTests.OnHandAsync(cloud, main, soap.Id), await StockTests.OnHandAsync(cloud, main, rice.Id)));
    }

    [Fact]
    public async Task Customer_and_supplier_templates_import_with_generated_codes_and_a_bad_kind_is_reported()
    {
        var (cloud, _, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        ImportService Import() => cloud.Get<ImportService>();   // a new scope per call, as each request gets one
        var bad = await Import().ImportCustomersAsync(ImportService.CustomerTemplate + "C003,Odd,0700000000,,,,wholesale,0,0,,yes\n", dryRun: false);
        Assert.Equal(4, Assert.Single(bad.Errors).Line);

        Assert.Equal(2, (await Import().ImportCustomersAsync(ImportService.CustomerTemplate, dryRun: false)).Created);
        Assert.Equal(2, (await Import().ImportSuppliersAsync(ImportService.SupplierTemplate, dryRun: false)).Created);
        // Both code lists are compared after Order(), so the check does not depend on the order
        // the service or the database returns them in.
        Assert.Equal(["C001", "C002"], (await cloud.Get<CustomerAdminService>().ListAsync(null, false, 1)).Items.Select(c => c.Code).Order());
        Assert.Equal(["S0001", "S0002"], (await cloud.Get<AppDbContext>().Suppliers.Select(s => s.Code).ToListAsync()).Order());
    }
}
