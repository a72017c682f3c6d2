/*
 * Runs two repair-desk flows. The first books a device in with an advance and adds a part and
 * labour. It steps the job through its statuses and hands it over as a sale, then checks the
 * advance payment, the stock and the drawer. The second sells a serial-tracked item with a
 * warranty. It checks that the warranty lookup finds the item by serial, first as the owner and
 * then as a newly created manager.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Repairs;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Repairs;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Accounts;
using TelsaTia.Tests.Inventory;
using TelsaTia.Tests.Sales;

namespace TelsaTia.Tests.Repairs;

public class RepairTests
{
    [Fact]
    public async Task A_repair_booked_in_with_an_advance_moves_through_its_flow_and_is_invoiced_for_the_rest_into_the_same_drawer()
    {
        var (cloud, main, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        // The repair desk flag is OR-ed onto the retail preset so the repair services are switched
        // on for this tenant.
        await cloud.Get<SettingsService>().SaveAsync("Corner Phones", IndustryPack.Retail, IndustryPresets.For(IndustryPack.Retail) | FeatureFlags.RepairDesk, false, "LKR", "");
        var screen = await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "SCREEN", Name = "Screen", CostPrice = 20, SellingPrice = 50 });
        // Three screens at a cost of 20 are put in as opening stock, so fitting one as a part
        // leaves 2.
        await cloud.Get<StockAdjustmentService>().CreateAsync(new StockAdjustmentRequest(main, AdjustmentReason.OpeningStock, null, null, [new StockAdjustmentLineRequest(screen, 3, 20)]));
        // A till is opened so that the advance taken at intake and the cash at handover have a
        // drawer to go into.
        await BackOfficeTill.OpenAsync(cloud, main);

        var repairs = cloud.Get<RepairService>();
        var intake = new RepairIntake { BranchId = main, CustomerName = "Dina", Phone = "0772222222", DeviceBrand = "Acme", DeviceModel = "X1",
            Imei = "35-1234-5678", Fault = "cracked screen", EstimateAmount = 90, AdvanceAmount = 30 };
        // This cash-in is made away from the till (atTill: false), so it takes the branch series,
        // while the advance lands at the till and takes the till's own series.
        var office = await cloud.Get<CashService>().CreateAsync(new CashMovementRequest(CashMovementType.CashIn, 5, null, null, null, null), atTill: false);
        var job = await repairs.CreateAsync(intake);
        // SingleAsync proves that booking the job in wrote exactly one float top-up movement for
        // the advance.
        var advance = await cloud.Get<AppDbContext>().CashMovements.SingleAsync(m => m.Type == CashMovementType.InFloatTopUp);
        Assert.Equal(("CSH-MAIN-000001", "CSH-MAIN-W01-000001"), (office.DocumentNo, advance.DocumentNo));
        await Assert.ThrowsAsync<AppException>(() => repairs.CreateAsync(intake));   // the same device is already in
        await repairs.AddPartAsync(job, "SCREEN", 1, null);
        await repairs.SetLabourAsync(job, 40);
        // Going straight to Ready from a fresh booking is refused; the job has to pass through
        // InRepair first.
        await Assert.ThrowsAsync<AppException>(() => repairs.SetStatusAsync(job, RepairStatus.Ready, null));
        await repairs.SetStatusAsync(job, RepairStatus.InRepair, null);
        await repairs.SetStatusAsync(job, RepairStatus.Ready, null);

        // The sale bills the part and the labour, and the advance of 30 already taken shows as a
        // payment of its own next to the cash for the rest.
        var saleId = await repairs.HandOverAsync(job, new RepairBilling(PaymentMethod.Cash));
        var sale = await cloud.Get<AppDbContext>().Sales.Include(s => s.Payments).SingleAsync(s => s.Id == saleId);
        Assert.Equal(30, sale.Payments.Single(p => p.Method == PaymentMethod.Advance).Amount);
        Assert.Equal(2, await StockTests.OnHandAsync(cloud, main, screen));
        // After handover the job's status is HandedOver and it carries the number of the sale it
        // was billed on.
        Assert.Equal((RepairStatus.HandedOver, sale.DocumentNo), ((await repairs.GetAsync(job)).Status, (await repairs.GetAsync(job)).SaleDocumentNo));
        // Counting exactly the sale's grand total gives no variance, so the drawer expects the
        // advance plus the handover cash and nothing from the office cash-in.
        Assert.Equal(0, (await cloud.Get<ShiftService>().CloseAsync(sale.GrandTotal)).Variance);
    }

    [Fact]
    public async Task A_phone_sold_with_its_IMEI_is_found_under_warranty_by_the_owner_and_a_manager()
    {
        // A fresh cloud with a newly registered tenant is used; it has one branch, which becomes
        // the current branch.
        await using var cloud = await Cloud.StartAsync();
        await cloud.RegisterAsync(package: "PRO", company: "Corner Phones");
        var main = (await cloud.Get<AppDbContext>().Branches.SingleAsync()).Id;
        cloud.Context.BranchId = main;
        await cloud.Get<SettingsService>().SaveAsync("Corner Phones", IndustryPack.Retail,
            IndustryPresets.For(IndustryPack.Retail) | FeatureFlags.Warranty | FeatureFlags.SerialNumbers, false, "LKR", "");
        var phone = await cloud.Get<ProductAdminService>().SaveAsync(new ProductEditModel { Sku = "PH1", Name = "Phone X1", SellingPrice = 100, TracksSerial = true, WarrantyMonths = 12 });
        await BackOfficeTill.OpenAsync(cloud, main);
        await cloud.Get<InvoiceService>().CreateAsync(new InvoiceRequest(main, null, [new InvoiceLineInput(phone, 1, null, 0, SerialNo: "35-1111-2222")], PaymentMethod.Cash));

        var warranty = cloud.Get<WarrantyService>();
        // A blank search term is refused rather than matching everything.
        await Assert.ThrowsAsync<AppException>(() => warranty.LookupAsync(" "));
        // The search has no dashes but still finds the serial that was sold with them.
        var row = Assert.Single(await warranty.LookupAsync("3511112222"));
        Assert.Equal(("Phone X1", WarrantyState.Active), (row.Item, row.State));
        // Twelve months of warranty from today leaves roughly a year; the range allows for month
        // and year lengths.
        Assert.InRange(row.DaysLeft!.Value, 360, 370);

        var users = cloud.Get<UserService>();
        await users.CreateAsync("Mia", "mia@corner.test", UserRole.Manager, null, null, "2468");
        // Switching the context's user to the new manager checks that the lookup also answers for
        // that role, not only for the owner.
        cloud.Context.UserId = (await users.ListAsync()).Single(u => u.FullName == "Mia").Id;
        Assert.Single(await cloud.Get<WarrantyService>().LookupAsync("3511112222"));
    }
}
