/*
 * Builds a shared xUnit fixture with two service providers, one per database provider, each
 * initialised and seeded with the same rows through the application's own DbContext. Both
 * providers use one CloudContext instance and a fixed test clock, so a test that changes the user
 * changes it for both databases. InitializeAsync sets the site offset before anything is seeded.
 * DisposeAsync deletes each database before disposing its provider. RunAsync and TillAsync open a
 * fresh scope for each call, and Rows and Kpi read the resulting tables.
 */
using TelsaTia.Stubs.Cloud;
using TelsaTia.Application;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Reports;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Repairs;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Reports;

/// <summary>
/// One shop on a till database (SQLite) and a cloud database (PostgreSQL), both holding the same
/// data: sales, a return, purchases, stock moves, cash, repairs and loyalty across two days and
/// two branches. All figures are prices before 10% tax.
/// </summary>
public sealed class ReportData : IAsyncLifetime
{
    /// <summary>
    /// Two consecutive days; every seeded timestamp is placed on one of them or counted back from
    /// Day1.
    /// </summary>
    public static readonly DateOnly Day1 = new(2026, 3, 9), Day2 = new(2026, 3, 10);
    /// <summary>
    /// Turns a local wall-clock hour into UTC by subtracting the site offset; at +05:30, hour 1 on
    /// Day2 becomes 19:30 UTC on Day1, which is how R1 falls on the earlier UTC day.
    /// </summary>
    public static DateTime At(DateOnly d, int hour) =>
        DateTime.SpecifyKind(d.ToDateTime(new TimeOnly(hour, 0)) - ReportKit.LocalOffset, DateTimeKind.Utc);

    /// <summary>
    /// This single context is registered in both providers, so the user, branch and till set here
    /// apply to every report run on either database.
    /// </summary>
    public readonly CloudContext Ctx = new() { TenantId = Guid.NewGuid(), UserName = "Owner" };
    /// <summary>
    /// Ids are created once per fixture so that the seed on both databases and the tests' filters
    /// refer to the same rows.
    /// </summary>
    public readonly Guid Owner = Guid.NewGuid(), BranchA = Guid.NewGuid(), BranchB = Guid.NewGuid(), TillA = Guid.NewGuid(), TillB = Guid.NewGuid(),
        Cashier = Guid.NewGuid(), Clerk = Guid.NewGuid(), Drinks = Guid.NewGuid(), Soft = Guid.NewGuid(), Supplier = Guid.NewGuid(), Customer = Guid.NewGuid(),
        Cola = Guid.NewGuid(), Whisky = Guid.NewGuid(), Phone = Guid.NewGuid(), Deposit = Guid.NewGuid(), OldStock = Guid.NewGuid(),
        Yogurt = Guid.NewGuid(), YogurtBatch = Guid.NewGuid(), Shift1 = Guid.NewGuid(), Shift2 = Guid.NewGuid(), Grn = Guid.NewGuid();
    /// <summary>
    /// Keyed by "sqlite" and "pg", the names the tests pass in.
    /// </summary>
    private readonly Dictionary<string, ServiceProvider> _sp = new();

    /// <summary>
    /// Each call gets a new scope, which the caller must dispose.
    /// </summary>
    public IServiceScope Scope(string db) => _sp[db].CreateScope();

    public async Task InitializeAsync()
    {
        // The offset must be accepted before seeding, since every timestamp and the clock are
        // built through At from ReportKit.LocalOffset.
        Assert.True(TelsaTia.Application.Admin.ReportService.TryConfigureOffset("+05:30"));
        // Seed reads Ctx.UserId, so the owner has to be set before either database starts.
        Ctx.UserId = Owner; Ctx.BranchId = BranchA; Ctx.TerminalId = TillA;
        // A uniquely named SQLite file in the temp folder keeps parallel runs apart, and it runs
        // under the till (Agent) role.
        _sp["sqlite"] = await StartAsync(DatabaseProvider.Sqlite, $"Data Source={Path.Combine(Path.GetTempPath(), $"telsatia-{Guid.NewGuid():N}.db")}", HostRole.Agent);
        // The PostgreSQL server comes from the TELSATIA_TEST_PG variable, with a fresh uniquely
        // named database appended, under the Cloud role.
        _sp["pg"] = await StartAsync(DatabaseProvider.PostgreSql,
            Environment.GetEnvironmentVariable("TELSATIA_TEST_PG") + $";Database=telsatia_{Guid.NewGuid():N}", HostRole.Cloud);
    }

    public async Task DisposeAsync()
    {
        // Each database is dropped through a short-lived scope of its own provider before that
        // provider is disposed.
        foreach (var sp in _sp.Values)
        {
            using (var scope = sp.CreateScope())
                await scope.ServiceProvider.GetRequiredService<TelsaTia.Infrastructure.Persistence.AppDbContext>().Database.EnsureDeletedAsync();
            await sp.DisposeAsync();
        }
    }

    /// <summary>
    /// Registers the shared context and the test clock as singletons, adds the application and
    /// infrastructure for the given provider, initialises the schema, and seeds it in one scope
    /// with a single save.
    /// </summary>
    private async Task<ServiceProvider> StartAsync(DatabaseProvider provider, string conn, HostRole role)
    {
        // The clock stands at noon on 10 March 2026 at the site's +05:30.
        var sp = new ServiceCollection().AddLogging().AddSingleton<ICurrentContext>(Ctx).AddSingleton<IClock>(new TestClock { UtcNow = At(Day2, 12) })
            .AddApplication().AddInfrastructure(provider, conn, new PosHostOptions { Role = role }).BuildServiceProvider();
        var init = await TelsaTia.Infrastructure.DependencyInjection.InitialiseDatabaseAsync(sp);
        // A failed initialisation stops the fixture, with the failure text as the assertion
        // message.
        Assert.True(init.Ok, init.Failure);
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
        // Seed only adds entities to the context; nothing reaches the database until the
        // SaveChangesAsync below.
        Seed(db);
        await db.SaveChangesAsync();
        return sp;
    }

    private void Seed(IAppDbContext db)
    {
        var t = Ctx.TenantId;
        // The tenant's own TenantId is its Id, matching Ctx.TenantId.
        db.Tenants.Add(new Tenant { Id = t, TenantId = t, Name = "Corner Shop" });
        db.Branches.AddRange(new Branch { Id = BranchA, Code = "A", Name = "Main" }, new Branch { Id = BranchB, Code = "B", Name = "Harbour" });
        // Till A was last seen at the clock's time and till B 30 minutes earlier; the fleet
        // dashboard reads these as Online and Stale.
        db.Terminals.AddRange(new Terminal { Id = TillA, BranchId = BranchA, Code = "T1", Name = "Front", Kind = TerminalKind.Desktop, ActivatedAtUtc = At(Day1, 7), LastSeenAtUtc = At(Day2, 12) },
            new Terminal { Id = TillB, BranchId = BranchB, Code = "T2", Name = "Harbour", Kind = TerminalKind.Pos, ActivatedAtUtc = At(Day1, 7), LastSeenAtUtc = At(Day2, 12).AddMinutes(-30) });
        // The Clerk is a cashier whose custom permissions grant only ViewSalesReports, so sales
        // reports open without cost figures.
        db.Users.AddRange(new AppUser { Id = Ctx.UserId!.Value, Email = "o@x", FullName = "Owner", Role = UserRole.Owner },
            new AppUser { Id = Cashier, Email = "c@x", FullName = "Cashier", Role = UserRole.Cashier },
            new AppUser { Id = Clerk, Email = "k@x", FullName = "Clerk", Role = UserRole.Cashier, CustomPermissions = true, Permissions = Permission.ViewSalesReports });
        // Soft drinks is a child of Drinks; cola carries both, so it counts under Drinks when that
        // category is filtered.
        db.Categories.AddRange(new Category { Id = Drinks, Name = "Drinks" }, new Category { Id = Soft, Name = "Soft drinks", ParentId = Drinks });
        db.Suppliers.Add(new Supplier { Id = Supplier, Code = "S1", Name = "Acme" });
        db.Customers.Add(new Customer { Id = Customer, Code = "C1", Name = "Nimal", Phone = "0771" });
        db.Products.AddRange(
            new Product { Id = Cola, Sku = "COLA", Name = "Cola", CategoryId = Drinks, SubCategoryId = Soft, TaxRate = 10, CostPrice = 60, SellingPrice = 100, ReorderLevel = 80, DefaultSupplierId = Supplier },
            new Product { Id = Whisky, Sku = "WHSK", Name = "Whisky", CategoryId = Drinks, TaxRate = 10, CostPrice = 700, SellingPrice = 1000, AlcoholPercent = 40, VolumeMl = 700, IsControlled = true },
            new Product { Id = Phone, Sku = "PHON", Name = "Phone", TaxRate = 10, CostPrice = 400, SellingPrice = 500, TracksSerial = true },
            new Product { Id = Deposit, Sku = "DEP", Name = "Bottle deposit", SellingPrice = 10, IsContainerDeposit = true, TrackStock = false },
            new Product { Id = OldStock, Sku = "OLD", Name = "Old stock", CostPrice = 5, SellingPrice = 8 },
            new Product { Id = Yogurt, Sku = "YOG", Name = "Yogurt", CostPrice = 2.5m, SellingPrice = 4, TrackBatches = true });
        // The batch expires three days after Day2, so the expiry report marks it as expiring.
        db.Batches.Add(new Batch { Id = YogurtBatch, ProductId = Yogurt, BatchNo = "Y1", ExpiryDate = Day2.AddDays(3) });

        // Shift 1 on till A closed on day 1; shift 2 open since local midnight of day 2.
        var sh1 = new Shift { Id = Shift1, BranchId = BranchA, TerminalId = TillA, CashierId = Ctx.UserId.Value, OpenedAtUtc = At(Day1, 8), OpeningFloat = 100 };
        // Cash-up reads this shift as 240 expected and 235 counted, a shortage of 5: a float of
        // 100, plus S1's net cash of 240, less the safe pickup of 100.
        sh1.Close(235, 240, At(Day1, 20), -100);
        db.Shifts.AddRange(sh1, new Shift { Id = Shift2, BranchId = BranchA, TerminalId = TillA, CashierId = Ctx.UserId.Value, OpenedAtUtc = At(Day2, 0), OpeningFloat = 100 });

        // Day 1: S1 at till A (2 cola and 2 bottle deposits, cash), S2 at till B (whisky less 100, card).
        var s1 = NewSale("S1", SaleKind.Sale, BranchA, TillA, Shift1, Ctx.UserId.Value, At(Day1, 10), Customer);
        // Two colas at 100 with 10% tax come to 220, and the untaxed deposits add 20, so S1 is
        // 240; paying 250 leaves 10 change.
        s1.AddLine(Cola, null, "Cola", 2, 100, 0, 10, 60);
        s1.AddLine(Deposit, null, "Bottle deposit", 2, 10, 0, 0, 0);
        s1.AddPayment(PaymentMethod.Cash, 250);
        s1.Complete(false);
        var s2 = NewSale("S2", SaleKind.Sale, BranchB, TillB, null, Cashier, At(Day1, 15), null);
        // 1000 less a 100 discount plus 10% tax is 990, paid exactly by card; the 0.28 litres of
        // alcohol are 700 ml at 40%.
        var w = s2.AddLine(Whisky, null, "Whisky", 1, 1000, 100, 10, 700);
        w.ExciseDuty = 50; w.AlcoholLitres = 0.28m;
        s2.AddPayment(PaymentMethod.Card, 990);
        s2.Complete(false);
        // Day 2 at till A: R1 at 01:00 local, still day 1 in UTC (one cola of S1 back, cash) and S3
        // (a cola sold below its list price and a phone, on account). V1 at till B, a whisky, was voided.
        var s3 = NewSale("S3", SaleKind.Sale, BranchA, TillA, Shift2, Ctx.UserId.Value, At(Day2, 9), Customer);
        var c3 = s3.AddLine(Cola, null, "Cola", 1, 100, 0, 10, 60);
        // The cola's list price of 110 with the override flag makes this line a 10 price exception
        // in the reports.
        c3.ListPrice = 110; c3.PriceOverridden = true;
        var ph = s3.AddLine(Phone, null, "Phone", 1, 500, 0, 10, 400);
        ph.SerialNo = "IMEI-1"; ph.WarrantyUntil = Day2.AddYears(1);
        s3.AddPayment(PaymentMethod.Credit, 660);
        s3.Complete(false);
        // R1 gives back one S1 cola, 100 plus 10 tax = 110 in cash, and is linked to S1 through
        // ReturnOfSaleId.
        var r1 = NewSale("R1", SaleKind.Return, BranchA, TillA, Shift2, Ctx.UserId.Value, At(Day2, 1), Customer);
        r1.ReturnOfSaleId = s1.Id; r1.ReturnReason = "Flat";
        r1.AddLine(Cola, null, "Cola", 1, 100, 0, 10, 60);
        r1.AddPayment(PaymentMethod.Cash, 110);
        r1.Complete(false);
        var v1 = NewSale("V1", SaleKind.Sale, BranchB, TillB, null, Cashier, At(Day2, 11), null);
        v1.AddLine(Whisky, null, "Whisky", 1, 1000, 0, 10, 700);
        v1.AddPayment(PaymentMethod.Card, 1100);
        v1.Complete(false);
        // V1 is completed first and only then marked voided, so it is a full bill in the database
        // that the reports have to leave out.
        v1.Status = SaleStatus.Voided;
        db.Sales.AddRange(s1, s2, s3, r1, v1);

        // CM1 is a safe pickup of 100 in shift 1; CM2 is a 20 cash-out filed as Tea in the open
        // shift 2.
        db.CashMovements.AddRange(
            new CashMovement { DocumentNo = "CM1", BranchId = BranchA, TerminalId = TillA, ShiftId = Shift1, Type = CashMovementType.SafePickup, Amount = 100, OccurredAtUtc = At(Day1, 18) },
            new CashMovement { DocumentNo = "CM2", BranchId = BranchA, TerminalId = TillA, ShiftId = Shift2, Type = CashMovementType.CashOut, CategoryName = "Tea", Amount = 20, OccurredAtUtc = At(Day2, 11) });

        // Stock: cola at A, whisky at B, phones, old stock that never sells, yogurt in a batch.
        void Move(Guid b, Guid p, MovementType type, decimal q, DateTime at) =>
            db.StockMovements.Add(new StockMovement { BranchId = b, ProductId = p, Type = type, Quantity = q, OccurredAtUtc = at });
        Move(BranchA, Cola, MovementType.OpeningBalance, 50, At(Day1.AddDays(-5), 9));
        Move(BranchA, Cola, MovementType.Receipt, 24, At(Day1, 9));
        Move(BranchA, Cola, MovementType.Sale, -2, At(Day1, 10));
        Move(BranchA, Cola, MovementType.Sale, -1, At(Day2, 9));
        Move(BranchA, Cola, MovementType.CustomerReturn, 1, At(Day2, 1));
        Move(BranchA, Cola, MovementType.TransferOut, -10, At(Day1, 12));
        // Only 9 of the 10 sent arrive at B, matching the transfer below with its 1 unit short.
        Move(BranchB, Cola, MovementType.TransferIn, 9, At(Day2, 12));
        Move(BranchB, Whisky, MovementType.OpeningBalance, 5, At(Day1.AddDays(-5), 9));
        Move(BranchB, Whisky, MovementType.Sale, -1, At(Day1, 15));
        db.StockBalances.AddRange(
            new StockBalance { BranchId = BranchA, ProductId = Cola, OnHand = 62 },
            new StockBalance { BranchId = BranchB, ProductId = Cola, OnHand = 9 },
            new StockBalance { BranchId = BranchB, ProductId = Whisky, OnHand = 4 },
            new StockBalance { BranchId = BranchA, ProductId = Phone, OnHand = 1 },
            new StockBalance { BranchId = BranchA, ProductId = OldStock, OnHand = 7 },
            new StockBalance { BranchId = BranchA, ProductId = Yogurt, BatchId = YogurtBatch, OnHand = 6 });
        // The one unit lost at a cost of 60 is what the discrepancy report shows as −60.
        db.StockTransfers.Add(new StockTransfer
        {
            DocumentNo = "TR1", FromBranchId = BranchA, ToBranchId = BranchB, TransferDate = Day1, Status = TransferStatus.Received, ReceivedDate = Day2,
            Lines = [new StockTransferLine { ProductId = Cola, Description = "Cola", SentQuantity = 10, ReceivedQuantity = 9, UnitCost = 60, DiscrepancyReason = "Broken" }],
        });
        db.PriceChanges.Add(new PriceChange { RunId = Guid.NewGuid(), ProductId = Cola, OldPrice = 90, NewPrice = 100, ChangedById = Ctx.UserId, ChangedAtUtc = At(Day1, 7) });

        // Purchasing: an order of 30 cola, 24 (and 2 free) received, 400 paid, 60 returned.
        db.PurchaseOrders.Add(new PurchaseOrder
        {
            BranchId = BranchA, DocumentNo = "PO1", SupplierId = Supplier, OrderDate = Day1, Status = PurchaseOrderStatus.Partial, GrandTotal = 1800,
            Lines = [new PurchaseOrderLine { ProductId = Cola, Description = "Cola", Quantity = 30, UnitCost = 60, ReceivedQuantity = 24 }],
        });
        var grn = new GoodsReceipt
        {
            Id = Grn, BranchId = BranchA, DocumentNo = "GRN1", SupplierId = Supplier, ReceivedDate = Day1, Status = GrnStatus.Received,
            Lines = [new GoodsReceiptLine { ProductId = Cola, Description = "Cola", Quantity = 24, FreeQuantity = 2, UnitCost = 60 }],
        };
        // Recalculate makes the header figures follow the lines before saving; the reports then
        // read 24 × 60 = 1440, with the 2 free units valued apart at 120.
        grn.Recalculate();
        db.GoodsReceipts.Add(grn);
        var pay = new SupplierPayment { BranchId = BranchA, DocumentNo = "PAY1", SupplierId = Supplier, PaymentDate = Day1, Method = PaymentMethod.Cash, Amount = 400 };
        db.SupplierPayments.Add(pay);
        // The 400 paid is allocated against the receipt, leaving 1440 − 400 = 1040 outstanding;
        // the 60 return below brings what is owed to 980.
        db.SupplierAllocations.Add(new SupplierAllocation { SupplierId = Supplier, GoodsReceiptId = Grn, SourceId = pay.Id, Amount = 400, AllocatedAtUtc = At(Day1, 12) });
        db.PurchaseReturns.Add(new PurchaseReturn { BranchId = BranchA, DocumentNo = "PR1", SupplierId = Supplier, ReturnDate = Day2, Status = PurchaseReturnStatus.Posted, Total = 60 });

        // Repairs: one open and overdue with a part and an advance, one closed and billed.
        db.RepairJobs.AddRange(
            new RepairJob
            {
                BranchId = BranchA, JobNo = "J1", Status = RepairStatus.InRepair, CustomerName = "Nimal", DeviceBrand = "Nokia", DeviceModel = "3310",
                TechnicianId = Cashier, PromisedDate = Day1, ReceivedAtUtc = At(Day1, 9), LabourCharge = 500, AdvancePaid = 100,
                Parts = [new RepairPart { Description = "Screen", Quantity = 1, UnitPrice = 200 }],
            },
            new RepairJob
            {
                BranchId = BranchA, JobNo = "J2", Status = RepairStatus.Delivered, CustomerName = "Kamal", DeviceBrand = "Acer",
                ReceivedAtUtc = At(Day1, 8), ClosedAtUtc = At(Day2, 9), LabourCharge = 300, SaleDocumentNo = "S9",
            });

        // Earned points total 22 + 66 = 88, and after 10 used the balance is 78.
        db.LoyaltyEntries.AddRange(
            new LoyaltyEntry { CustomerId = Customer, Kind = LoyaltyKind.Earned, Points = 22, SaleDocumentNo = "S1", CreatedAtUtc = At(Day1, 10) },
            new LoyaltyEntry { CustomerId = Customer, Kind = LoyaltyKind.Earned, Points = 66, SaleDocumentNo = "S3", CreatedAtUtc = At(Day2, 9) },
            new LoyaltyEntry { CustomerId = Customer, Kind = LoyaltyKind.Used, Points = -10, SaleDocumentNo = "S3", CreatedAtUtc = At(Day2, 9) });
    }

    /// <summary>
    /// The received time equals the occurred time, and a customer name is set only when a customer
    /// id is given.
    /// </summary>
    private static Sale NewSale(string no, SaleKind kind, Guid branch, Guid till, Guid? shift, Guid cashier, DateTime at, Guid? customer) => new()
    {
        DocumentNo = no, Kind = kind, BranchId = branch, TerminalId = till, ShiftId = shift, CashierId = cashier,
        OccurredAtUtc = at, ReceivedAtUtc = at, CustomerId = customer, CustomerName = customer is null ? null : "Nimal",
    };

    /// <summary>Runs a catalogue report as the owner.</summary>
    public async Task<ReportTable> RunAsync(string db, string key, ReportParams? p = null)
    {
        using var scope = Scope(db);
        // With no parameters the report covers Day1 through Day2 with no branch or category
        // filter.
        return await scope.ServiceProvider.GetRequiredService<ReportEngine>().RunAsync(key, p ?? new ReportParams(Day1, Day2));
    }

    /// <summary>Runs a till report at till A.</summary>
    public async Task<ReportTable> TillAsync(string db, string key)
    {
        using var scope = Scope(db);
        // Till reports run under the shared context, which points at till A and the owner.
        return await scope.ServiceProvider.GetRequiredService<TillReportService>().RunAsync(key);
    }

    /// <summary>A cell that is not checked.</summary>
    public static readonly object Any = new();

    /// <summary>Checks every row of a table, numbers by value whatever their type or scale.</summary>
    public static void Rows(ReportTable t, params object?[][] want)
    {
        // Row counts must match exactly, so a report that returns an extra row fails even if the
        // rows asked for are present.
        Assert.Equal(want.Length, t.Rows.Count);
        for (var r = 0; r < want.Length; r++)
        {
            // Each row must have exactly as many cells as the expected row; a cell set to Any is
            // skipped by reference.
            Assert.Equal(want[r].Length, t.Rows[r].Count);
            for (var i = 0; i < want[r].Length; i++)
                if (want[r][i] is int or double or decimal) Assert.Equal(Convert.ToDecimal(want[r][i]), Convert.ToDecimal(t.Rows[r][i]));
                else if (want[r][i] != Any) Assert.Equal(want[r][i], t.Rows[r][i]);
        }
    }

    /// <summary>
    /// Single throws when the label is missing or appears twice.
    /// </summary>
    public static string Kpi(ReportTable t, string label) => t.Kpis.Single(k => k.Label == label).Value;
}
