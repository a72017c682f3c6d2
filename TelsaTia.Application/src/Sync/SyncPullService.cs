/*
 * Answers an offline device's pull request for one tenant, plus two branch reads. PullAsync checks
 * the limit and the tenant. It then queries 20 synced tables in turn for rows newer than the
 * cursor and wraps each row as a JSON change record. It merges the records by Version, trims them
 * to the limit, and returns the next cursor, a hasMore flag, tenant settings with license data and
 * the server time. IncomingTransfersAsync and StockSnapshotAsync take the branch from the current
 * context and return that branch's in-transit inbound transfers and its stock balances.
 */
using System.Text.Json;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Licensing;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sync
{
    /// <summary>
    /// Branch-scoped change feed (offline-first).
    /// Returns every <see cref="SyncEntity"/> with Version > cursor in Version ascending
    /// order, paginated at MaxBatch.
    ///
    ///  • DELETE = soft delete ⇒ surfaces as an upsert with IsDeleted=true (single code path).
    /// </summary>
    public sealed class SyncPullService
    {
        /// <summary>
        /// Caps both each per-table query and the merged result, so up to 20 × limit rows can be
        /// loaded before trimming.
        /// </summary>
        public const int MaxBatch = 1000;

        private readonly IAppDbContext db;
        private readonly ICurrentContext ctx;
        private readonly IClock clock;
        private readonly LicenseService license;

        public SyncPullService(IAppDbContext db, ICurrentContext ctx, IClock clock, LicenseService license)
        {
            this.db = db;
            this.ctx = ctx;
            this.clock = clock;
            this.license = license;
        }

        /// <summary>
        /// <param name="cursor">last Version the device holds; 0 = full initial sync.</param>
        /// <param name="limit">1..<see cref="MaxBatch"/>.</param>
        /// </summary>
        public async Task<PullResponse> PullAsync(long cursor, int limit, CancellationToken ct = default)
        {
            if (limit < 1 || limit > MaxBatch)
                throw new ArgumentOutOfRangeException(nameof(limit), $"limit must be 1..{MaxBatch}");

            // An empty tenant id fails with 403 before any query runs; a tenant that is missing or
            // has IsActive false fails with 401.
            var tenantId = ctx.TenantId != Guid.Empty ? ctx.TenantId
                : throw new AppException("Tenant context required.", 403);
            var tenant = await db.Tenants.IgnoreQueryFilters().AsNoTracking()
              .FirstOrDefaultAsync(t => t.Id == tenantId && t.IsActive == true, ct)
              ?? throw new AppException("Tenant inactive or not found", 401);

            // Per-type "changed since cursor" query; a full page marks hasMore.
            bool anyFull = false;
            var all = new List<ChangeRecord>();
            // The explicit TenantId test is the only tenant restriction here, because global query
            // filters are switched off. When project is given, its result is serialized in place
            // of the entity; otherwise the entity itself is serialized.
            async Task Append<T>(IQueryable<T> source, string type, Func<T, object>? project = null)
                where T : SyncEntity
            {
                var rows = await source.AsNoTracking().IgnoreQueryFilters()
                    .Where(e => e.TenantId == tenantId && e.Version > cursor)
                    .OrderBy(e => e.Version).Take(limit).ToListAsync(ct);
                // A full page only hints that more may exist. With limit 100 and exactly 100 newer
                // products, hasMore is true and the next pull simply comes back empty.
                if (rows.Count == limit) { anyFull = true; }
                foreach (var r in rows)
                {
                    all.Add(new ChangeRecord(
                        type,
                        r.Id,
                        r.Version,
                        r.IsDeleted,
                        JsonSerializer.SerializeToElement(project?.Invoke(r) ?? r, JsonDefaults.Options)));
                }
            }

            await Append(db.Branches, "branches");
            // Users include permission state needed by the telsaTia web role model.
            await Append(db.Users, "users", u => new
            {
                u.Id,
                u.TenantId,
                u.Email,
                u.FullName,
                u.PinHash,
                u.Role,
                u.BranchId,
                u.IsActive,
                u.CustomPermissions,
                u.Permissions,
                u.Version,
                u.UpdatedAtUtc,
                u.IsDeleted
            });
            await Append(db.Terminals, "terminals");
            await Append(db.Categories, "categories");
            await Append(db.Products, "products");
            await Append(db.BranchPrices, "branchPrices");
            await Append(db.Taxes, "taxes");
            await Append(db.LicenseRevocations, "licenseRevocations");
            await Append(db.ProductBarcodes, "productBarcodes");
            await Append(db.Units, "units");
            await Append(db.Customers, "customers");
            await Append(db.StockBalances, "stockBalances");
            await Append(db.StockTransfers, "stockTransfers");
            await Append(db.Suppliers, "suppliers");
            await Append(db.ProductPrices, "productPrices");
            await Append(db.ExpenseCategories, "expenseCategories");
            await Append(db.ScaleBarcodeProfiles, "scaleBarcodeProfiles");
            await Append(db.DiscountRules, "discountRules");
            await Append(db.CustomerGroups, "customerGroups");
            await Append(db.GroupPrices, "groupPrices");

            // Rows cut here are not lost, because the next cursor stops at the last kept Version.
            // Example: limit 2, branches at versions 5 and 9, a product at 6; this keeps 5 and 6,
            // the cursor becomes 6, and 9 is returned on the next pull. Ties keep table order,
            // since OrderBy is stable.
            var ordered = all.OrderBy(c => c.Version).Take(limit).ToList();

            // hasMore: a per-type query filled its page, or rows were cut by the merged take.
            var lic = await license.SnapshotAsync(ct);
            // With no new rows the cursor is returned unchanged, so an empty pull leaves the
            // device's position where it was.
            return new PullResponse(
                ordered.Count > 0 ? ordered[^1].Version : cursor,
                anyFull || all.Count > ordered.Count,
                new TenantSettingsDto(tenant.Id, tenant.Name, tenant.Pack,
                    await license.EffectiveFeaturesAsync(tenant.Features, ct), tenant.CurrencyCode,
                    tenant.PricesIncludeTax, tenant.ReceiptFooter, tenant.ReportTitle, tenant.ReportHeaderLines,
                    tenant.ReportFooter, lic.PackageName, (int)lic.Status, lic.EndsAtUtc, lic.GraceDays,
                    tenant.ExciseLicenceNo, tenant.DryDays, tenant.UtcOffsetMinutes),
                ordered,
                clock.UtcNow);
        }

        /// <summary>
        /// Inbound stock transfers for this branch, InTransit, oldest first.
        /// </summary>
        public async Task<IReadOnlyList<StockTransfer>> IncomingTransfersAsync(CancellationToken ct = default)
        {
            // The token must carry a branch or the call fails with 401. At most the 200 oldest
            // matching transfers are returned, each with its lines ordered by LineNo.
            var branchId = ctx.BranchId
                ?? throw new AppException("Device token has no branch.", 401);

            return await db.StockTransfers
                .AsNoTracking()
                .Include(t => t.Lines.OrderBy(l => l.LineNo))
                .Where(t => t.ToBranchId == branchId && t.Status == TransferStatus.InTransit)
                .OrderBy(t => t.CreatedAtUtc)
                .Take(200)
                .ToListAsync(ct);
        }

        /// <summary>
        /// Current on-hand quantities for THIS branch, straight from the server's StockBalance rows.
        /// </summary>
        public async Task<StockSnapshotResponse> StockSnapshotAsync(CancellationToken ct = default)
        {
            var branchId = ctx.BranchId
                ?? throw new AppException("Device token has no branch.", 401);

            // Unlike PullAsync, this query keeps the global query filters and has no page limit,
            // so every matching balance row for the branch is returned.
            var rows = await db.StockBalances
                .AsNoTracking()
                .Where(b => b.BranchId == branchId)
                .Select(b => new StockSnapshotRow(b.ProductId, b.BatchId, b.OnHand))
                .ToListAsync(ct);

            return new StockSnapshotResponse(branchId, clock.UtcNow, rows);
        }
    }
}
