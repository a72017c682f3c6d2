/*
 * The data store contract for application code: one DbSet per stored entity, plus saving, explicit
 * transactions, copying values between instances and clearing tracking. Handlers depend on this
 * interface instead of a concrete DbContext, so a test can supply a different store behind the
 * same sets and methods.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Fiscal;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Abstractions;

/// <summary>
/// The DbContext contract the Application layer is allowed to see.
/// Lets handlers stay testable (in-memory store) and dependency-light.
/// </summary>
public interface IAppDbContext
{
    /// <summary>
    /// TenantClock reads this set with query filters turned off, so a lookup by id can reach any
    /// tenant's row, not only the current tenant's.
    /// </summary>
    DbSet<Tenant> Tenants { get; }
    DbSet<TenantSyncCounter> TenantSyncCounters { get; }
    DbSet<Branch> Branches { get; }
    DbSet<Terminal> Terminals { get; }
    /// <summary>The server's register of rows it will not apply.</summary>
    DbSet<SyncFailure> SyncFailures { get; }
    /// <summary>
    /// PermissionService and OverrideAuthorizationService both read this set without tracking,
    /// taking IsActive, EffectivePermissions and PinHash from it, so a deactivated row takes effect
    /// on their next uncached read.
    /// </summary>
    DbSet<AppUser> Users { get; }
    DbSet<Category> Categories { get; }
    DbSet<UnitOfMeasure> Units { get; }
    DbSet<Tax> Taxes { get; }
    DbSet<Supplier> Suppliers { get; }
    DbSet<Product> Products { get; }
    DbSet<ProductBarcode> ProductBarcodes { get; }
    DbSet<BranchPrice> BranchPrices { get; }
    DbSet<Batch> Batches { get; }
    DbSet<ProductPrice> ProductPrices { get; }
    DbSet<PriceChange> PriceChanges { get; }
    DbSet<Recipe> Recipes { get; }
    DbSet<RecipeLine> RecipeLines { get; }
    DbSet<LabelTemplate> LabelTemplates { get; }
    DbSet<BranchLocation> BranchLocations { get; }
    DbSet<Customer> Customers { get; }
    DbSet<DiningTable> DiningTables { get; }
    DbSet<ScaleBarcodeProfile> ScaleBarcodeProfiles { get; }
    DbSet<DiscountRule> DiscountRules { get; }
    DbSet<TelsaTia.Domain.Repairs.RepairJob> RepairJobs { get; }
    DbSet<LoyaltyEntry> LoyaltyEntries { get; }
    DbSet<CustomerGroup> CustomerGroups { get; }
    DbSet<GroupPrice> GroupPrices { get; }
    DbSet<TelsaTia.Domain.Repairs.RepairPart> RepairParts { get; }
    DbSet<TelsaTia.Domain.Repairs.RepairEvent> RepairEvents { get; }
    DbSet<StockMovement> StockMovements { get; }
    DbSet<StockBalance> StockBalances { get; }
    DbSet<StockAdjustment> StockAdjustments { get; }
    DbSet<StockTake> StockTakes { get; }
    DbSet<StockTakeLine> StockTakeLines { get; }
    DbSet<StockTransfer> StockTransfers { get; }
    DbSet<StockTransferLine> StockTransferLines { get; }
    DbSet<Sale> Sales { get; }
    DbSet<SaleLine> SaleLines { get; }
    DbSet<SalePayment> SalePayments { get; }
    DbSet<Shift> Shifts { get; }
    DbSet<CashMovement> CashMovements { get; }
    DbSet<ExpenseCategory> ExpenseCategories { get; }
    DbSet<BankAccount> BankAccounts { get; }
    DbSet<ShiftDeposit> ShiftDeposits { get; }
    DbSet<KitchenTicket> KitchenTickets { get; }
    DbSet<KitchenTicketLine> KitchenTicketLines { get; }
    DbSet<DayClose> DayCloses { get; }
    DbSet<FiscalSettings> FiscalSettings { get; }
    DbSet<FiscalOutbox> FiscalOutbox { get; }
    DbSet<HeldOrder> HeldOrders { get; }
    DbSet<Quotation> Quotations { get; }
    DbSet<QuotationLine> QuotationLines { get; }
    DbSet<CustomerReceipt> CustomerReceipts { get; }
    DbSet<CustomerAllocation> CustomerAllocations { get; }
    DbSet<PurchaseOrder> PurchaseOrders { get; }
    DbSet<PurchaseOrderLine> PurchaseOrderLines { get; }
    DbSet<GoodsReceipt> GoodsReceipts { get; }
    DbSet<GoodsReceiptLine> GoodsReceiptLines { get; }
    DbSet<PurchaseReturn> PurchaseReturns { get; }
    DbSet<PurchaseReturnLine> PurchaseReturnLines { get; }
    DbSet<SupplierPayment> SupplierPayments { get; }
    DbSet<SupplierAllocation> SupplierAllocations { get; }
    DbSet<DocumentSequence> DocumentSequences { get; }
    DbSet<ProcessedMessage> ProcessedMessages { get; }
    DbSet<OutboxMessage> OutboxMessages { get; }
    DbSet<SyncState> SyncStates { get; }
    DbSet<TelsaTia.Domain.Licensing.Package> Packages { get; }
    DbSet<TelsaTia.Domain.Licensing.PackagePrice> PackagePrices { get; }
    DbSet<TelsaTia.Domain.Licensing.TenantLicense> TenantLicenses { get; }
    DbSet<TelsaTia.Domain.Licensing.InstallationInfo> InstallationInfos { get; }
    DbSet<TelsaTia.Domain.Licensing.IssuedLicense> IssuedLicenses { get; }
    DbSet<TelsaTia.Domain.Licensing.LicenseRevocation> LicenseRevocations { get; }
    DbSet<TelsaTia.Domain.Tenancy.LoginLock> LoginLocks { get; }
    DbSet<TelsaTia.Domain.Licensing.AppRelease> AppReleases { get; }
    DbSet<TelsaTia.Domain.Licensing.PlatformUser> PlatformUsers { get; }
    DbSet<TelsaTia.Domain.Licensing.PlatformSetting> PlatformSettings { get; }
    DbSet<TelsaTia.Domain.Support.ErrorLog> ErrorLogs { get; }
    DbSet<TelsaTia.Domain.Support.AuditLogEntry> AuditLogEntries { get; }
    DbSet<TelsaTia.Domain.Reporting.SalesDailySummary> SalesDailySummaries { get; }
    DbSet<TelsaTia.Domain.Notifications.EmailMessage> EmailMessages { get; }
    DbSet<TelsaTia.Domain.Notifications.EmailVerificationCode> EmailVerificationCodes { get; }
    /// <summary>
    /// Writes the pending changes of tracked entities; with EF Core the result is the number of
    /// state entries written.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken ct = default);
    /// <summary>
    /// Opens an explicit transaction for work that spans several saves. Those saves take effect
    /// together only once CommitAsync is called on the returned handle.
    /// </summary>
    Task<IAppTransaction> BeginTransactionAsync(CancellationToken ct = default);
    /// <summary>Copies every scalar property value from source to target, for the SAME entity type.
    /// Used to write an edited entity's values onto a tracked instance, even when another instance
    /// of the same key is already tracked.</summary>
    void CopyValues(object target, object source);
    /// <summary>Detach every tracked entity. Used between items of a batch so one failed item's
    /// half-written changes cannot ride along on the next save.</summary>
    void ClearTracking();
}

/// <summary>
/// A transaction handle that keeps the EF Core type out of application code. Being
/// IAsyncDisposable, it is meant for await using, so it is released even when a step throws.
/// </summary>
public interface IAppTransaction : IAsyncDisposable
{
    /// <summary>
    /// Call once, after the last SaveChangesAsync of the unit of work, so that every save since
    /// BeginTransactionAsync becomes permanent together.
    /// </summary>
    Task CommitAsync(CancellationToken ct = default);
}
