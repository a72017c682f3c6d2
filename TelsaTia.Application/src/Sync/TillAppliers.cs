/*
 * The till's side of the pull: ChangeApplier writes the cloud's change feed into the local
 * database and keeps the cursor in SyncStates; IncomingTransferApplier stores the transfers sent
 * to this branch so they can be received here; StockSnapshotApplier overwrites the branch's
 * on-hand figures with the cloud's.
 */
using System.Globalization;
using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Sync;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sync;

public sealed class ChangeApplier(IAppDbContext db)
{
    private const string CursorKey = "sync.pull.cursor";

    /// <summary>The last Version applied; 0 before the first pull.</summary>
    public async Task<long> GetCursorAsync(CancellationToken ct = default) =>
        long.TryParse((await db.SyncStates.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == CursorKey, ct))?.Value, CultureInfo.InvariantCulture, out var c) ? c : 0;

    /// <summary>Upserts each change by id (a delete arrives as IsDeleted) and moves the cursor on.</summary>
    public async Task ApplyAsync(PullResponse? resp, CancellationToken ct = default)
    {
        if (resp is null) return;
        foreach (var c in resp.Changes)
        {
            var apply = c.Type switch
            {
                "branches" => Upsert(db.Branches, c, ct),
                "users" => Upsert(db.Users, c, ct),
                "terminals" => Upsert(db.Terminals, c, ct),
                "categories" => Upsert(db.Categories, c, ct),
                "products" => Upsert(db.Products, c, ct),
                "branchPrices" => Upsert(db.BranchPrices, c, ct),
                "taxes" => Upsert(db.Taxes, c, ct),
                "productBarcodes" => Upsert(db.ProductBarcodes, c, ct),
                "units" => Upsert(db.Units, c, ct),
                "customers" => Upsert(db.Customers, c, ct),
                "stockBalances" => UpsertStock(c, ct),
                "stockTransfers" => Upsert(db.StockTransfers, c, ct),
                "suppliers" => Upsert(db.Suppliers, c, ct),
                "productPrices" => Upsert(db.ProductPrices, c, ct),
                "expenseCategories" => Upsert(db.ExpenseCategories, c, ct),
                "scaleBarcodeProfiles" => Upsert(db.ScaleBarcodeProfiles, c, ct),
                "discountRules" => Upsert(db.DiscountRules, c, ct),
                "customerGroups" => Upsert(db.CustomerGroups, c, ct),
                "groupPrices" => Upsert(db.GroupPrices, c, ct),
                _ => Task.CompletedTask, // a type this till does not keep
            };
            await apply;
        }
        // The shop's own row, which the till's services read for currency, tax basis and features.
        var ts = resp.Tenant;
        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == ts.TenantId, ct);
        if (tenant is null) db.Tenants.Add(tenant = new Domain.Tenancy.Tenant { Id = ts.TenantId });
        (tenant.Name, tenant.Pack, tenant.Features, tenant.CurrencyCode, tenant.PricesIncludeTax, tenant.ReceiptFooter)
            = (ts.Name, ts.Pack, ts.Features, ts.CurrencyCode, ts.PricesIncludeTax, ts.ReceiptFooter);
        (tenant.ReportTitle, tenant.ReportHeaderLines, tenant.ReportFooter, tenant.ExciseLicenceNo, tenant.DryDays, tenant.UtcOffsetMinutes)
            = (ts.ReportTitle, ts.ReportHeaderLines, ts.ReportFooter, ts.ExciseLicenceNo, ts.DryDays, ts.UtcOffsetMinutes);
        // The licence state the till's LicenseService gates on; the features are already the plan's, and no caps are counted here.
        var lic = await db.TenantLicenses.IgnoreQueryFilters().FirstOrDefaultAsync(l => l.TenantId == ts.TenantId, ct);
        if (lic is null) db.TenantLicenses.Add(lic = new TenantLicense { TenantId = ts.TenantId, StartsAtUtc = resp.ServerTimeUtc });
        (lic.PackageName, lic.Status, lic.EndsAtUtc, lic.GraceDays, lic.Features, lic.UpdatedAtUtc)
            = (ts.PackageName ?? "", (LicenseStatus)ts.LicenseStatus, ts.LicenseEndsAtUtc, ts.LicenseGraceDays, ts.Features, resp.ServerTimeUtc);
        var state = await db.SyncStates.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Key == CursorKey, ct);
        if (state is null) db.SyncStates.Add(state = new SyncState { TenantId = resp.Tenant.TenantId, Key = CursorKey });
        state.Value = resp.NextCursor.ToString(CultureInfo.InvariantCulture);
        await db.SaveChangesAsync(ct);
    }

    private Task Upsert<T>(DbSet<T> set, ChangeRecord c, CancellationToken ct) where T : SyncEntity
        => AddOrCopyAsync(db, set, c.Data.Deserialize<T>(JsonDefaults.Options)!, ct);

    /// <summary>A stock row lands on the till's row for its branch, product and batch, the key StockLedger keeps, whatever its id.</summary>
    private async Task UpsertStock(ChangeRecord c, CancellationToken ct)
    {
        var b = c.Data.Deserialize<StockBalance>(JsonDefaults.Options)!;
        var mine = await db.StockBalances.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.BranchId == b.BranchId && x.ProductId == b.ProductId && x.BatchId == b.BatchId, ct);
        if (mine is null) { db.StockBalances.Add(b); return; }
        b.Id = mine.Id;
        db.CopyValues(mine, b);
    }

    /// <summary>Adds a row not yet here, or copies the incoming values onto the one that is.</summary>
    internal static async Task AddOrCopyAsync<T>(IAppDbContext db, DbSet<T> set, T incoming, CancellationToken ct) where T : SyncEntity
    {
        var existing = await set.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == incoming.Id, ct);
        if (existing is null) set.Add(incoming);
        else db.CopyValues(existing, incoming);
    }
}

public sealed class IncomingTransferApplier(IAppDbContext db)
{
    /// <summary>Adds each transfer (with its lines) not yet here, and refreshes the ones that are.</summary>
    public async Task ApplyAsync(IReadOnlyList<StockTransfer>? transfers, CancellationToken ct = default)
    {
        foreach (var t in transfers ?? [])
        {
            await ChangeApplier.AddOrCopyAsync(db, db.StockTransfers, t, ct);
            // The change feed brings transfers without their lines, so a transfer already here may lack them.
            var stored = await db.StockTransferLines.Where(x => x.StockTransferId == t.Id).Select(x => x.Id).ToListAsync(ct);
            db.StockTransferLines.AddRange(t.Lines.Where(l => !stored.Contains(l.Id)));
        }
        await db.SaveChangesAsync(ct);
    }
}

public sealed class StockSnapshotApplier(IAppDbContext db, ICurrentContext ctx)
{
    /// <summary>Sets the branch's on-hand per product and batch to the cloud's figures.</summary>
    public async Task ApplyAsync(StockSnapshotResponse? snap, CancellationToken ct = default)
    {
        if (snap is null) return;
        var mine = await db.StockBalances.Where(b => b.BranchId == snap.BranchId).ToListAsync(ct);
        foreach (var row in snap.Rows)
        {
            var b = mine.FirstOrDefault(x => x.ProductId == row.ProductId && x.BatchId == row.BatchId);
            if (b is null)
                db.StockBalances.Add(b = new StockBalance
                {
                    TenantId = ctx.TenantId, BranchId = snap.BranchId, ProductId = row.ProductId, BatchId = row.BatchId,
                });
            b.OnHand = row.OnHand;
            b.UpdatedAtUtc = snap.AsOfUtc;
        }
        await db.SaveChangesAsync(ct);
    }
}
