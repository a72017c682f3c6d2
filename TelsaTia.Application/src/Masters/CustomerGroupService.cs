/*
 * Manages customer groups for the current tenant: listing them with counts of linked customers and
 * fixed prices, editing and soft-deleting them, and keeping each group's per-product price list.
 * Every public method except OptionsAsync first requires the Customers_Manage permission. Single
 * price edits and bulk imports both go through SetOneAsync, which only stages a tracked insert or
 * update, so the caller decides when to save and a rejected price leaves nothing written. Group
 * create, update and delete, and each import, are written to the audit log after their changes are
 * saved.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>Customer groups and their special prices. A group has a single multiplier; each row in a price list is a fixed price, which takes precedence.</summary>
public sealed class CustomerGroupService
{
    private readonly IAppDbContext _db;
    /// <summary>
    /// Supplies the TenantId stamped on new groups and prices and used to rebuild the tenant
    /// condition when query filters are ignored.
    /// </summary>
    private readonly ICurrentContext _ctx;
    private readonly PermissionService _perms;
    private readonly AuditLogService _audit;
    public CustomerGroupService(IAppDbContext db, ICurrentContext ctx, PermissionService perms, AuditLogService audit)
    { _db = db; _ctx = ctx; _perms = perms; _audit = audit; }

    public async Task<IReadOnlyList<CustomerGroupRow>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        // IgnoreQueryFilters removes every global filter on the entity, so the tenant condition is
        // added back by hand here.
        var q = includeDeleted
            ? _db.CustomerGroups.IgnoreQueryFilters().Where(g => g.TenantId == _ctx.TenantId).AsQueryable()
            : _db.CustomerGroups.AsQueryable();
        var groups = await q.AsNoTracking().OrderBy(g => g.Name).ToListAsync(ct);
        // Both counts are built as dictionaries in a single grouped query each, rather than one
        // query per group.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.GroupId != null).GroupBy(c => c.GroupId!.Value)
            .Select(g => new { g.Key, N = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.N, ct);
        var prices = await _db.GroupPrices.AsNoTracking()
            .GroupBy(p => p.GroupId).Select(g => new { g.Key, N = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.N, ct);
        // GetValueOrDefault yields 0 for a group missing from a dictionary, so a group with no
        // customers and no prices shows 0 and 0.
        return groups.Select(g => new CustomerGroupRow(
            g.Id, g.Name, g.Mode, g.Percent, g.IsActive, g.IsDeleted,
            customers.GetValueOrDefault(g.Id), prices.GetValueOrDefault(g.Id))).ToList();
    }

    /// <summary>Active groups only — for the customer screen's group picker.</summary>
    public async Task<IReadOnlyList<(Guid Id, string Name)>> OptionsAsync(CancellationToken ct = default)
    {
        var groups = await _db.CustomerGroups.AsNoTracking().Where(g => g.IsActive).OrderBy(g => g.Name)
            .Select(g => new { g.Id, g.Name }).ToListAsync(ct);
        // An anonymous type is projected in the query and turned into tuples in memory, because
        // tuple literals cannot appear inside expression trees.
        return groups.Select(g => (g.Id, g.Name)).ToList();
    }

    public async Task<CustomerGroupEdit?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        var g = await _db.CustomerGroups.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return g is null ? null : new CustomerGroupEdit { Id = g.Id, Name = g.Name, Mode = g.Mode, Percent = g.Percent, IsActive = g.IsActive, Notes = g.Notes };
    }

    public async Task<Guid> SaveAsync(CustomerGroupEdit m, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        var name = Guard.Required(m.Name, "Name");
        if (name.Length > 80) throw new AppException("Name: 80 characters at most.");
        if (m.Percent is < 0 or > 100) throw new AppException("Percent must be between 0 and 100.");
        if (m.Mode == GroupPricing.DiscountOffSelling && m.Percent <= 0) throw new AppException("Enter the percentage off for this group.");
        // For a new group m.Id is null, so g.Id != m.Id is true for every row and any existing
        // group with the same name blocks the save; when editing, the group's own row is excluded.
        if (await _db.CustomerGroups.AnyAsync(g => g.Name == name && g.Id != m.Id, ct)) throw new AppException($"A group called '{name}' already exists.");

        CustomerGroup g;
        // The update path loads a tracked entity so the property assignments below are persisted
        // by SaveChangesAsync.
        if (m.Id is { } id) g = await _db.CustomerGroups.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Customer group");
        else { g = new CustomerGroup { TenantId = _ctx.TenantId }; _db.CustomerGroups.Add(g); }

        g.Name = name;
        g.Mode = m.Mode;
        g.Percent = Money.Round(m.Percent);
        g.IsActive = m.IsActive;
        // Blank or whitespace-only notes are stored as null rather than as an empty string.
        g.Notes = string.IsNullOrWhiteSpace(m.Notes) ? null : m.Notes.Trim();
        await _db.SaveChangesAsync(ct);
        // Logged after the save, so a failed save writes no audit entry; m.Id distinguishes create
        // from update.
        await _audit.LogAsync(m.Id is null ? "Group.Create" : "Group.Update", "CustomerGroup", g.Id, $"{g.Name}: {g.Mode} {g.Percent:0.##}%.", ct);
        return g.Id;
    }

    /// <summary>Delete a group; its customers fall back to the ordinary price.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        var g = await SoftDelete.FindAnyAsync(_db.CustomerGroups, _ctx.TenantId, id, ct);
        g.IsDeleted = true;
        // Customers are unlinked in the same SaveChangesAsync as the deleted flag, so both changes
        // persist together.
        foreach (var c in await _db.Customers.Where(c => c.GroupId == id).ToListAsync(ct)) c.GroupId = null;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("Group.Delete", "CustomerGroup", g.Id, $"{g.Name} deleted; its customers go back to normal prices.", ct);
    }

    // ---- product by product price list ------------------------------------

    public async Task<IReadOnlyList<GroupPriceRow>> PricesAsync(Guid groupId, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        var rows = await _db.GroupPrices.AsNoTracking().Where(p => p.GroupId == groupId).ToListAsync(ct);
        var ids = rows.Select(r => r.ProductId).ToList();
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // Price rows whose product is not returned by the product query are dropped, so three
        // stored prices with one unmatched product yield two rows.
        return rows.Where(r => products.ContainsKey(r.ProductId))
            .Select(r => new GroupPriceRow(r.Id, products[r.ProductId].Sku, products[r.ProductId].Name, products[r.ProductId].SellingPrice, r.Price))
            .OrderBy(r => r.Sku).ToList();
    }

    public async Task SetPriceAsync(Guid groupId, string sku, decimal price, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        // A returned message means nothing was staged worth saving, so it is thrown before
        // SaveChangesAsync.
        var error = await SetOneAsync(groupId, sku, price, ct);
        if (error is not null) throw new AppException(error);
        await _db.SaveChangesAsync(ct);
    }

    public async Task RemovePriceAsync(Guid groupId, Guid priceId, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        // Matching on both ids means a price id belonging to another group is reported as not
        // found.
        var p = await _db.GroupPrices.FirstOrDefaultAsync(x => x.Id == priceId && x.GroupId == groupId, ct) ?? throw new NotFoundException("Price");
        p.IsDeleted = true; // back to the group's percentage
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Load a whole price list at once: one "SKU, price" per line, add or change.</summary>
    public async Task<GroupImportResult> ImportAsync(Guid groupId, string text, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.Customers_Manage, ct);
        int added = 0, changed = 0, line = 0;
        var issues = new List<string>();
        // Splitting on '\n' with TrimEntries also strips a trailing '\r', and blank lines are
        // dropped before counting, so the 5,000 limit and the reported line numbers count only
        // non-empty lines.
        var lines = (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length > 5000) throw new AppException("Load at most 5,000 lines at a time.");
        foreach (var raw in lines)
        {
            line++;
            // Exactly two fields are accepted, so "ABC,1,000.00" splits into three parts and is
            // reported; the invariant culture expects '.' as the decimal point.
            var parts = raw.Split(new[] { ',', ';', '\t' }, StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || !decimal.TryParse(parts[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var price))
            { issues.Add($"Line {line}: expected 'SKU, price'."); continue; }
            // Checked before SetOneAsync stages anything, so it reflects rows saved earlier,
            // including earlier lines of this batch; the same SKU listed twice counts as one
            // added, then one changed.
            var existed = await _db.GroupPrices.AnyAsync(p => p.GroupId == groupId && _db.Products.Any(x => x.Id == p.ProductId && x.Sku == parts[0]), ct);
            var error = await SetOneAsync(groupId, parts[0], price, ct);
            // A bad line is recorded and skipped; a missing group throws from SetOneAsync and ends
            // the import, leaving lines saved before it in place.
            if (error is not null) { issues.Add($"Line {line}: {error}"); continue; }
            if (existed) changed++; else added++;
            await _db.SaveChangesAsync(ct); // save per line so the later checks see rows already in this batch
        }
        // One summary entry per import, written even when every line was a problem.
        await _audit.LogAsync("Group.Prices", "CustomerGroup", groupId, $"Price list loaded: {added} added, {changed} changed, {issues.Count} problem line(s).", ct);
        return new GroupImportResult(added, changed, issues);
    }

    /// <summary>Set one product's price for a group. Returns a problem message or null.</summary>
    private async Task<string?> SetOneAsync(Guid groupId, string sku, decimal price, CancellationToken ct)
    {
        // A missing group throws, unlike the other checks, which return a message for the caller
        // to report per line.
        if (!await _db.CustomerGroups.AnyAsync(g => g.Id == groupId, ct)) throw new NotFoundException("Customer group");
        sku = sku?.Trim() ?? "";
        if (string.IsNullOrEmpty(sku)) return "Enter the product SKU.";
        // Accepts 0 through 100,000,000 inclusive; negative input parsed from an import line is
        // rejected here.
        if (price < 0 || price > 100_000_000) return "Price must be zero or more.";
        var productId = await _db.Products.AsNoTracking().Where(p => p.Sku == sku).Select(p => (Guid?)p.Id).FirstOrDefaultAsync(ct);
        if (productId is null) return $"No product has the SKU '{sku}'.";
        // Tracked lookup, so changing Price on an existing row is saved by the caller's
        // SaveChangesAsync, while a new row is only added to the context.
        var row = await _db.GroupPrices.FirstOrDefaultAsync(p => p.GroupId == groupId && p.ProductId == productId, ct);
        if (row is null) _db.GroupPrices.Add(new GroupPrice { TenantId = _ctx.TenantId, GroupId = groupId, ProductId = productId.Value, Price = Money.Round(price) });
        else row.Price = Money.Round(price);
        return null;
    }
}
