/*
 * The EF Core context behind IAppDbContext. It maps every IEntityTypeConfiguration in this
 * assembly, gives each tenant-owned entity a query filter on the current tenant (and each
 * SyncEntity an extra filter hiding soft-deleted rows), fills in a missing TenantId on new rows,
 * and on the cloud host stamps each changed SyncEntity with the next number of its tenant's
 * TenantSyncCounter, inside the same transaction as the save, so a till's pull cursor
 * (SyncPullService: "Version > cursor, ascending") never skips a change.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Fiscal;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Purchasing;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Infrastructure.Persistence;

/// <summary>
/// The relational store. One instance per DI scope; the Application layer sees it only as
/// <see cref="IAppDbContext"/>.
/// </summary>
/// <remarks>
/// <para><b>Tenant filter.</b> Every entity deriving from <see cref="TenantEntity"/> is filtered to
/// <see cref="CurrentTenantId"/> — the tenant pinned by <see cref="AmbientTenant"/> when a
/// background task has pinned one, otherwise the request's <see cref="ICurrentContext.TenantId"/>.
/// Entities deriving from <see cref="SyncEntity"/> are additionally filtered to
/// <c>!IsDeleted</c>: a soft-deleted row is only reached through <c>IgnoreQueryFilters()</c>
/// (with an explicit TenantId condition), as SoftDelete.FindAnyAsync and SyncPullService do.
/// The platform-wide rows listed in <see cref="UnfilteredTypes"/> are not filtered.</para>
/// <para><b>Versions.</b> On the cloud host (<see cref="PosHostOptions.IsCloud"/>) every added or
/// modified <see cref="SyncEntity"/> gets <c>Version</c> = the next value of its tenant's
/// <see cref="TenantSyncCounter"/>. The counter is bumped with one UPDATE in the save's own
/// transaction, so concurrent saves of one tenant queue on the counter row and commit in version
/// order. A till (Agent) keeps the versions the cloud assigned to the rows it pulled.</para>
/// </remarks>
public partial class AppDbContext : DbContext, IAppDbContext
{
    /// <summary>
    /// Tenant-owned types that are platform-wide in practice and so carry no tenant filter:
    /// tenants themselves (platform listings, sign-in), platform users, login lockouts (keyed
    /// globally) and sync state (keyed globally; per-tenant keys embed the tenant id).
    /// </summary>
    public static readonly IReadOnlySet<Type> UnfilteredTypes = new HashSet<Type>
    {
        typeof(Tenant),
        typeof(TelsaTia.Domain.Licensing.PlatformUser),
        typeof(LoginLock),
        typeof(SyncState),
    };

    private readonly ICurrentContext? _current;
    private readonly bool _stampVersions;

    public AppDbContext(DbContextOptions<AppDbContext> options, ICurrentContext? current = null, PosHostOptions? host = null)
        : base(options)
    {
        _current = current;
        _stampVersions = host?.IsCloud ?? true;
    }

    /// <summary>
    /// The tenant the query filters and TenantId stamping use: the ambient (background) tenant when
    /// one is pinned, else the current request's, else <see cref="Guid.Empty"/> (which matches no
    /// tenant's rows). Read by EF Core each time a query runs.
    /// </summary>
    public Guid CurrentTenantId
    {
        get
        {
            var ambient = AmbientTenant.Current;
            if (ambient != Guid.Empty) return ambient;
            try { return _current?.TenantId ?? Guid.Empty; }
            catch (InvalidOperationException) { return Guid.Empty; }
        }
    }

    // ---- Tenancy & sync ------------------------------------------------------------------
    public DbSet<Tenant> Tenants { get; set; }
    public DbSet<TenantSyncCounter> TenantSyncCounters { get; set; }
    public DbSet<Branch> Branches { get; set; }
    public DbSet<Terminal> Terminals { get; set; }
    public DbSet<SyncFailure> SyncFailures { get; set; }
    public DbSet<AppUser> Users { get; set; }
    public DbSet<TelsaTia.Domain.Tenancy.LoginLock> LoginLocks { get; set; }
    public DbSet<ProcessedMessage> ProcessedMessages { get; set; }
    public DbSet<OutboxMessage> OutboxMessages { get; set; }
    public DbSet<SyncState> SyncStates { get; set; }

    // ---- Catalog -------------------------------------------------------------------------
    public DbSet<Category> Categories { get; set; }
    public DbSet<UnitOfMeasure> Units { get; set; }
    public DbSet<Tax> Taxes { get; set; }
    public DbSet<Supplier> Suppliers { get; set; }
    public DbSet<Product> Products { get; set; }
    public DbSet<ProductBarcode> ProductBarcodes { get; set; }
    public DbSet<BranchPrice> BranchPrices { get; set; }
    public DbSet<Batch> Batches { get; set; }
    public DbSet<ProductPrice> ProductPrices { get; set; }
    public DbSet<PriceChange> PriceChanges { get; set; }
    public DbSet<Recipe> Recipes { get; set; }
    public DbSet<RecipeLine> RecipeLines { get; set; }
    public DbSet<LabelTemplate> LabelTemplates { get; set; }
    public DbSet<BranchLocation> BranchLocations { get; set; }
    public DbSet<Customer> Customers { get; set; }
    public DbSet<DiningTable> DiningTables { get; set; }
    public DbSet<ScaleBarcodeProfile> ScaleBarcodeProfiles { get; set; }
    public DbSet<DiscountRule> DiscountRules { get; set; }
    public DbSet<CustomerGroup> CustomerGroups { get; set; }
    public DbSet<GroupPrice> GroupPrices { get; set; }

    // ---- Repairs -------------------------------------------------------------------------
    public DbSet<TelsaTia.Domain.Repairs.RepairJob> RepairJobs { get; set; }
    public DbSet<TelsaTia.Domain.Repairs.RepairPart> RepairParts { get; set; }
    public DbSet<TelsaTia.Domain.Repairs.RepairEvent> RepairEvents { get; set; }

    // ---- Inventory -----------------------------------------------------------------------
    public DbSet<StockMovement> StockMovements { get; set; }
    public DbSet<StockBalance> StockBalances { get; set; }
    public DbSet<StockAdjustment> StockAdjustments { get; set; }
    public DbSet<StockTake> StockTakes { get; set; }
    public DbSet<StockTakeLine> StockTakeLines { get; set; }
    public DbSet<StockTransfer> StockTransfers { get; set; }
    public DbSet<StockTransferLine> StockTransferLines { get; set; }

    // ---- Sales & cash --------------------------------------------------------------------
    public DbSet<LoyaltyEntry> LoyaltyEntries { get; set; }
    public DbSet<Sale> Sales { get; set; }
    public DbSet<SaleLine> SaleLines { get; set; }
    public DbSet<SalePayment> SalePayments { get; set; }
    public DbSet<Shift> Shifts { get; set; }
    public DbSet<CashMovement> CashMovements { get; set; }
    public DbSet<ExpenseCategory> ExpenseCategories { get; set; }
    public DbSet<BankAccount> BankAccounts { get; set; }
    public DbSet<ShiftDeposit> ShiftDeposits { get; set; }
    public DbSet<KitchenTicket> KitchenTickets { get; set; }
    public DbSet<KitchenTicketLine> KitchenTicketLines { get; set; }
    public DbSet<DayClose> DayCloses { get; set; }
    public DbSet<HeldOrder> HeldOrders { get; set; }
    public DbSet<Quotation> Quotations { get; set; }
    public DbSet<QuotationLine> QuotationLines { get; set; }
    public DbSet<CustomerReceipt> CustomerReceipts { get; set; }
    public DbSet<CustomerAllocation> CustomerAllocations { get; set; }
    public DbSet<DocumentSequence> DocumentSequences { get; set; }

    // ---- Fiscal --------------------------------------------------------------------------
    public DbSet<FiscalSettings> FiscalSettings { get; set; }
    public DbSet<FiscalOutbox> FiscalOutbox { get; set; }

    // ---- Purchasing ----------------------------------------------------------------------
    public DbSet<PurchaseOrder> PurchaseOrders { get; set; }
    public DbSet<PurchaseOrderLine> PurchaseOrderLines { get; set; }
    public DbSet<GoodsReceipt> GoodsReceipts { get; set; }
    public DbSet<GoodsReceiptLine> GoodsReceiptLines { get; set; }
    public DbSet<PurchaseReturn> PurchaseReturns { get; set; }
    public DbSet<PurchaseReturnLine> PurchaseReturnLines { get; set; }
    public DbSet<SupplierPayment> SupplierPayments { get; set; }
    public DbSet<SupplierAllocation> SupplierAllocations { get; set; }

    // Licensing, platform, support, reporting and e-mail sets: AppDbContext.Licensing.cs.

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Money and quantities: four decimal places unless a configuration says otherwise
        // (most money columns say 18,2). Without a default SQL Server would truncate silently.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 4);
        // SQLite keeps no kind with a time; every time written is UTC, so it reads back as UTC
        // (a till's rows go on to the cloud's PostgreSQL, which takes UTC times only).
        if (Database.ProviderName?.Contains("Sqlite") == true)
        {
            configurationBuilder.Properties<DateTime>().HaveConversion<UtcOnRead>();
            configurationBuilder.Properties<DateTime?>().HaveConversion<UtcOnRead>();
        }
    }

    private sealed class UtcOnRead() : ValueConverter<DateTime, DateTime>(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(AppDbContext).Assembly);
        ApplyTenantFilters(modelBuilder);
    }

    // ======================================================================================
    // Query filters
    // ======================================================================================

    private static readonly MethodInfo TenantFilterMethod =
        typeof(AppDbContext).GetMethod(nameof(TenantFilter), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo SyncFilterMethod =
        typeof(AppDbContext).GetMethod(nameof(SyncFilter), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private void ApplyTenantFilters(ModelBuilder modelBuilder)
    {
        // Unfiltered types are skipped entirely, so they also get no (TenantId, Version) index.
        // A filter goes on the root of a hierarchy only; owned types share their owner's.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
        {
            if (entityType.BaseType is not null || entityType.IsOwned()) continue;
            var clr = entityType.ClrType;
            if (IsUnfiltered(clr)) continue;

            if (typeof(SyncEntity).IsAssignableFrom(clr))
            {
                SyncFilterMethod.MakeGenericMethod(clr).Invoke(this, [modelBuilder]);
                // The pull feed reads "TenantId = @t AND Version > @cursor ORDER BY Version".
                modelBuilder.Entity(clr).HasIndex(nameof(SyncEntity.TenantId), nameof(SyncEntity.Version));
            }
            else if (typeof(TenantEntity).IsAssignableFrom(clr))
                TenantFilterMethod.MakeGenericMethod(clr).Invoke(this, [modelBuilder]);
        }
    }

    private static bool IsUnfiltered(Type clr) => UnfilteredTypes.Any(t => t.IsAssignableFrom(clr));

    // Both lambdas read CurrentTenantId through `this`, so EF Core evaluates it per query
    // against the context instance running the query.
    private void TenantFilter<T>(ModelBuilder modelBuilder) where T : TenantEntity
        => modelBuilder.Entity<T>().HasQueryFilter(e => e.TenantId == CurrentTenantId);

    private void SyncFilter<T>(ModelBuilder modelBuilder) where T : SyncEntity
        => modelBuilder.Entity<T>().HasQueryFilter(e => e.TenantId == CurrentTenantId && !e.IsDeleted);

    // ======================================================================================
    // IAppDbContext
    // ======================================================================================

    // A unit of work run inside another (a transfer posting its stock adjustment) joins the outer
    // transaction, and the outer one commits both.
    public async Task<IAppTransaction> BeginTransactionAsync(CancellationToken ct = default)
        => new AppTransaction(Database.CurrentTransaction is null ? await Database.BeginTransactionAsync(ct) : null);

    public void CopyValues(object target, object source)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        if (target.GetType() != source.GetType())
            throw new ArgumentException(
                $"CopyValues needs two instances of one entity type, not {target.GetType().Name} and {source.GetType().Name}.");
        // Entry(target) addresses the instance itself, so this works even while another instance
        // with the same key is tracked; SetValues(object) reads the source's properties by name
        // and marks only the ones that differ as modified.
        Entry(target).CurrentValues.SetValues(source);
    }

    public void ClearTracking() => ChangeTracker.Clear();

    // ======================================================================================
    // Saving: TenantId fill-in and Version stamping
    // ======================================================================================

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        var pending = PrepareSave();
        if (pending.Count == 0) return base.SaveChanges(acceptAllChangesOnSuccess);

        if (Database.CurrentTransaction is not null)
        {
            StampVersions(pending);
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        using var tx = Database.BeginTransaction();
        StampVersions(pending);
        var written = base.SaveChanges(acceptAllChangesOnSuccess);
        tx.Commit();
        return written;
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var pending = PrepareSave();
        if (pending.Count == 0) return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

        // Inside the caller's transaction the counter bump commits (or rolls back) with the
        // caller's work; otherwise the bump and the save get a transaction of their own.
        if (Database.CurrentTransaction is not null)
        {
            await StampVersionsAsync(pending, cancellationToken);
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        await using var tx = await Database.BeginTransactionAsync(cancellationToken);
        await StampVersionsAsync(pending, cancellationToken);
        var written = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return written;
    }

    /// <summary>
    /// Fills TenantId on new tenant-owned rows that lack one, and returns the sync rows that need
    /// a new Version, grouped by tenant (empty on a till, or when no sync row changed).
    /// </summary>
    private List<(Guid TenantId, List<SyncEntity> Rows)> PrepareSave()
    {
        ChangeTracker.DetectChanges();

        var tenant = CurrentTenantId;
        if (tenant != Guid.Empty)
        {
            foreach (var e in ChangeTracker.Entries<TenantEntity>())
            {
                if (e.State == EntityState.Added && e.Entity.TenantId == Guid.Empty && !IsUnfiltered(e.Entity.GetType()))
                    e.Entity.TenantId = tenant;
            }
        }

        if (!_stampVersions) return [];

        return ChangeTracker.Entries<SyncEntity>()
            .Where(e => e.State is EntityState.Added or EntityState.Modified)
            .Select(e => e.Entity)
            .GroupBy(e => e.TenantId)
            .Select(g => (g.Key, g.ToList()))
            .ToList();
    }

    private async Task StampVersionsAsync(List<(Guid TenantId, List<SyncEntity> Rows)> pending, CancellationToken ct)
    {
        foreach (var (tenantId, rows) in pending)
        {
            long count = rows.Count;
            long top;

            var tracked = TrackedCounter(tenantId);
            if (tracked is { State: EntityState.Added })
            {
                // Created in this very save (a new tenant): bump it in memory, it is inserted below.
                tracked.Entity.Value += count;
                top = tracked.Entity.Value;
            }
            else
            {
                var updated = await TenantSyncCounters.IgnoreQueryFilters()
                    .Where(c => c.TenantId == tenantId)
                    .ExecuteUpdateAsync(s => s.SetProperty(c => c.Value, c => c.Value + count), ct);
                if (updated == 0)
                {
                    // No counter yet (a tenant from before counters): continue above any version
                    // already handed out, so no device cursor skips the new changes.
                    var start = await MaxVersionAsync(tenantId, ct);
                    top = start + count;
                    TenantSyncCounters.Add(new TenantSyncCounter { TenantId = tenantId, Value = top });
                }
                else
                {
                    top = await TenantSyncCounters.IgnoreQueryFilters().AsNoTracking()
                        .Where(c => c.TenantId == tenantId).Select(c => c.Value).FirstAsync(ct);
                    SyncTrackedCounter(tracked, top);
                }
            }

            Assign(rows, top);
        }
    }

    private void StampVersions(List<(Guid TenantId, List<SyncEntity> Rows)> pending)
    {
        foreach (var (tenantId, rows) in pending)
        {
            long count = rows.Count;
            long top;

            var tracked = TrackedCounter(tenantId);
            if (tracked is { State: EntityState.Added })
            {
                tracked.Entity.Value += count;
                top = tracked.Entity.Value;
            }
            else
            {
                var updated = TenantSyncCounters.IgnoreQueryFilters()
                    .Where(c => c.TenantId == tenantId)
                    .ExecuteUpdate(s => s.SetProperty(c => c.Value, c => c.Value + count));
                if (updated == 0)
                {
                    var start = MaxVersionAsync(tenantId, CancellationToken.None).GetAwaiter().GetResult();
                    top = start + count;
                    TenantSyncCounters.Add(new TenantSyncCounter { TenantId = tenantId, Value = top });
                }
                else
                {
                    top = TenantSyncCounters.IgnoreQueryFilters().AsNoTracking()
                        .Where(c => c.TenantId == tenantId).Select(c => c.Value).First();
                    SyncTrackedCounter(tracked, top);
                }
            }

            Assign(rows, top);
        }
    }

    private EntityEntry<TenantSyncCounter>? TrackedCounter(Guid tenantId)
        => ChangeTracker.Entries<TenantSyncCounter>()
            .FirstOrDefault(e => e.Entity.TenantId == tenantId && e.State != EntityState.Deleted);

    /// <summary>A tracked counter must not write its stale value back over the bump.</summary>
    private static void SyncTrackedCounter(EntityEntry<TenantSyncCounter>? tracked, long top)
    {
        if (tracked is null) return;
        tracked.Entity.Value = top;
        tracked.Property(c => c.Value).OriginalValue = top;
        tracked.Property(c => c.Value).IsModified = false;
    }

    /// <summary>Hands out top-count+1 .. top, in the order the rows were changed.</summary>
    private static void Assign(List<SyncEntity> rows, long top)
    {
        var next = top - rows.Count;
        foreach (var row in rows) row.Version = ++next;
    }

    private static readonly MethodInfo MaxVersionOfMethod =
        typeof(AppDbContext).GetMethod(nameof(MaxVersionOfAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>The highest Version any of the tenant's sync rows already holds (0 if none).</summary>
    private async Task<long> MaxVersionAsync(Guid tenantId, CancellationToken ct)
    {
        long max = 0;
        foreach (var entityType in Model.GetEntityTypes())
        {
            if (entityType.BaseType is not null || entityType.IsOwned()) continue;
            if (!typeof(SyncEntity).IsAssignableFrom(entityType.ClrType)) continue;
            var task = (Task<long?>)MaxVersionOfMethod.MakeGenericMethod(entityType.ClrType).Invoke(this, [tenantId, ct])!;
            max = Math.Max(max, await task ?? 0);
        }
        return max;
    }

    private Task<long?> MaxVersionOfAsync<T>(Guid tenantId, CancellationToken ct) where T : SyncEntity
        => Set<T>().IgnoreQueryFilters().Where(e => e.TenantId == tenantId).MaxAsync(e => (long?)e.Version, ct);

    /// <summary>The EF Core transaction behind an <see cref="IAppTransaction"/>.</summary>
    private sealed class AppTransaction(IDbContextTransaction? inner) : IAppTransaction
    {
        public Task CommitAsync(CancellationToken ct = default) => inner?.CommitAsync(ct) ?? Task.CompletedTask;
        public ValueTask DisposeAsync() => inner?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
