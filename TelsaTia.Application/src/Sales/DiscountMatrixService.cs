/*
 * Manages discount rules for the back-office screen and gathers the data a sale needs to apply
 * them. ListAsync loads rules, optionally including soft-deleted ones, and RowsAsync turns them
 * into display rows, using DaysText and FormatTime to word the conditions. SaveAsync validates an
 * edit model, resolving a typed SKU and parsing times with ParseTime, then copies every field onto
 * a new or existing rule. Each write method saves first and only then writes an audit entry. The
 * private helpers read the active auto-apply rules and a customer's kind without tracking.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Masters;
using TelsaTia.Application.Support;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using TelsaTia.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>
/// The discount matrix.
///
/// <para>One model: a <see cref="DiscountRule"/> says WHAT you get off (a percentage or a
/// fixed amount), WHO it is for (everyone / members only / one customer kind / one branch),
/// WHEN (days, hours, dates), and on WHAT (everything, a category, or an item).
/// Rules carry a priority, and only active rules set to apply automatically are picked up
/// for a sale.</para>
/// </summary>
public sealed class DiscountMatrixService(
    IAppDbContext db, ICurrentContext ctx, IClock clock, TenantSettingsProvider settings, AuditLogService audit)
{
    private readonly IAppDbContext db = db;
    private readonly ICurrentContext ctx = ctx;
    private readonly IClock clock = clock;
    private readonly TenantSettingsProvider settings = settings;
    private readonly AuditLogService audit = audit;

    // ------------------------------------------------------------------------
    // Masters screen
    // ------------------------------------------------------------------------

    public async Task<IReadOnlyList<DiscountRule>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        // IgnoreQueryFilters drops every global filter on the set, so the explicit TenantId check
        // is what keeps other tenants' rows out. Without includeDeleted, the context's own filters
        // apply unchanged.
        IQueryable<DiscountRule> q = includeDeleted
            ? db.DiscountRules.IgnoreQueryFilters().Where(r => r.TenantId == ctx.TenantId)
            : db.DiscountRules.AsQueryable();
        List<DiscountRule> rows = await q.AsNoTracking().ToListAsync(ct);
        // Sorting runs in memory after loading. Live rules come first because false sorts before
        // true, then rules follow by ascending priority and then by name.
        return rows.OrderBy(r => r.IsDeleted).ThenBy(r => r.Priority).ThenBy(r => r.Name).ToList();
    }

    /// <summary>The rules with the names the screen shows instead of ids - category,
    /// product, branch - and a one-line sentence for "what does this rule do".</summary>
    public async Task<IReadOnlyList<DiscountRuleRow>> RowsAsync(bool includeDeleted, CancellationToken ct = default)
    {
        IReadOnlyList<DiscountRule> rules = await ListAsync(includeDeleted, ct);

        // All categories and branches are loaded as id-to-name maps. Products are limited to the
        // ids the rules reference, because only item-scoped rules need them.
        Dictionary<Guid, string> cats = await db.Categories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // The distinct id list feeds the Contains below, which the query sends as a single IN
        // list.
        List<Guid> productIds = rules.Where(r => r.ProductId.HasValue).Select(r => r.ProductId!.Value).Distinct().ToList();
        Dictionary<Guid, string> prods = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Sku + " " + p.Name, ct);
        Dictionary<Guid, string> branches = await db.Branches.AsNoTracking()
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var rows = new List<DiscountRuleRow>();
        foreach (DiscountRule rule in rules)
        {
            // If the rule has no id for its scope, or the id is not in the loaded map, the row
            // shows "?" instead of failing.
            string on = rule.Scope switch
            {
                DiscountScope.Category => "Category: " + (rule.CategoryId is { } cId && cats.TryGetValue(cId, out string? cn) ? cn : "?"),
                DiscountScope.Product => "Item: " + (rule.ProductId is { } pId && prods.TryGetValue(pId, out string? pn) ? pn : "?"),
                _ => "Everything",
            };

            // Each audience condition adds one phrase. When none apply, the row reads "Anyone,
            // every branch".
            var whos = new List<string>();
            if (rule.RequiresCustomer)
            {
                whos.Add("members");
            }
            if (rule.CustomerKind is { } kind)
            {
                // The enum value's ToString name is used as the word shown before "customers".
                whos.Add(kind + " customers");
            }
            if (rule.BranchId is { } bId)
            {
                whos.Add(branches.TryGetValue(bId, out string? bn) ? bn : "one branch");
            }

            var whens = new List<string>();
            // A full week is no restriction, so only narrower masks are described.
            if (rule.Days != DayMask.All)
            {
                whens.Add(DaysText(rule.Days));
            }
            if (rule.FromMinute is not null || rule.ToMinute is not null)
            {
                // A missing end is shown as the day's edge. For example, FromMinute 1020 with
                // ToMinute null gives "17:00-24:00".
                whens.Add((FormatTime(rule.FromMinute) ?? "00:00") + "-" + (FormatTime(rule.ToMinute) ?? "24:00"));
            }
            if (rule.ValidFrom is { } from)
            {
                whens.Add("from " + from.ToString("yyyy-MM-dd"));
            }
            if (rule.ValidTo is { } to)
            {
                whens.Add("to " + to.ToString("yyyy-MM-dd"));
            }
            if (rule.MinQty > 0)
            {
                // The format drops trailing zeros, so a MinQty of 2.50 shows as "2.5+ of the
                // item".
                whens.Add($"{rule.MinQty:0.###}+ of the item");
            }
            if (rule.MinBillAmount > 0)
            {
                whens.Add($"bill {rule.MinBillAmount:0.##}+");
            }

            rows.Add(new DiscountRuleRow(
                rule, on,
                whos.Count == 0 ? "Anyone, every branch" : string.Join(", ", whos),
                whens.Count == 0 ? "Always" : string.Join(", ", whens)));
        }
        return rows;
    }

    /// <summary>The days a rule covers, in words the screen shows. <see cref="DayMask.Weekdays"/>
    /// and <see cref="DayMask.Weekend"/> as one word each, anything else spelled out.</summary>
    public static string DaysText(DayMask d)
    {
        // The comparison is exact equality. Weekdays plus Sat therefore falls through and is
        // spelled out as "Mon/Tue/Wed/Thu/Fri/Sat".
        if (d == DayMask.Weekdays)
        {
            return "weekdays";
        }
        if (d == DayMask.Weekend)
        {
            return "weekends";
        }
        (DayMask bit, string name)[] names =
        [
            (DayMask.Mon, "Mon"),
            (DayMask.Tue, "Tue"),
            (DayMask.Wed, "Wed"),
            (DayMask.Thu, "Thu"),
            (DayMask.Fri, "Fri"),
            (DayMask.Sat, "Sat"),
            (DayMask.Sun, "Sun"),
        ];
        // Days always come out in Monday-to-Sunday order, taken from the array and not from the
        // mask's bit order. An empty mask yields an empty string.
        return string.Join("/", names.Where(n => (d & n.bit) != 0).Select(n => n.name));
    }

    /// <summary>"HH:mm" to minutes since midnight; empty to null = open-ended. Throws a
    /// <see cref="AppException"/> the screen shows back on anything else.</summary>
    public static int? ParseTime(string? text, string label)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Trimmed input such as "17:30", "7:30" or "17:30:00" is accepted with the invariant
        // culture; any seconds are dropped.
        if (!TimeOnly.TryParseExact(text.Trim(), ["HH:mm", "H:mm", "HH:mm:ss"],
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out TimeOnly t))
        {
            throw new AppException(label + ": use a time like 17:30.");
        }
        // For example, 17:30 becomes 17*60+30 = 1050. The result is always between 0 and 1439.
        return (t.Hour * 60) + t.Minute;
    }

    /// <summary>
    /// The inverse of ParseTime: 1050 gives "17:00"+30, shown as "17:30". A null stays null, so
    /// callers can substitute their own default.
    /// </summary>
    public static string? FormatTime(int? minutes) => minutes is null
        ? null
        : $"{minutes.Value / 60:00}:{minutes.Value % 60:00}";

    public async Task<Guid> SaveAsync(DiscountRuleEdit m, CancellationToken ct = default)
    {
        string name = Guard.Required(m.Name, "Name");
        if (name.Length > 80)
        {
            throw new AppException("Name: 80 characters at most.");
        }
        // The value must be positive for both kinds. Only percentages get the upper bound of 100.
        if (m.Value <= 0)
        {
            throw new AppException("The discount must be more than zero.");
        }
        if (m.Kind == DiscountKind.Percent && m.Value > 100)
        {
            throw new AppException("A percentage discount cannot be more than 100.");
        }
        if (m.MinQty < 0 || m.MinBillAmount < 0 || m.MaxDiscountPerLine < 0)
        {
            throw new AppException("Minimums and caps cannot be negative.");
        }
        // An empty day mask is refused here.
        if (m.Days == DayMask.None)
        {
            throw new AppException("Choose at least one day.");
        }
        if (m.Scope == DiscountScope.Category && m.CategoryId is null)
        {
            throw new AppException("Choose the category this rule is for.");
        }
        if (m.Scope == DiscountScope.Product)
        {
            // With no product id, the SKU the operator typed is resolved here, so the rule
            // cannot land with neither a product nor an error to explain it.
            if (m.ProductId is null && !string.IsNullOrWhiteSpace(m.ProductSku))
            {
                // The SKU must match exactly after trimming. If several products share it,
                // FirstOrDefaultAsync takes whichever row the query returns first.
                string sku = m.ProductSku.Trim();
                Guid? found = await db.Products.AsNoTracking()
                    .Where(p => p.Sku == sku).Select(p => (Guid?)p.Id).FirstOrDefaultAsync(ct);
                // The resolved id is written back onto the edit model, so the category and product
                // checks below, and the caller, see it.
                m.ProductId = found ?? throw new AppException("No product has the SKU '" + sku + "'.");
            }
            if (m.ProductId is null)
            {
                throw new AppException("Enter the SKU of the product this rule is for.");
            }
        }
        // Dates are compared only when both are given. Equal dates pass.
        if (m.ValidFrom is { } vf && m.ValidTo is { } vt && vt < vf)
        {
            throw new AppException("'Valid to' is before 'valid from'.");
        }
        int? from = ParseTime(m.FromTime, "From time");
        int? to = ParseTime(m.ToTime, "To time");
        // Only identical times are refused. A from time later than the to time, such as 22:00 to
        // 02:00, is not rejected here.
        if (from is not null && to is not null && from == to)
        {
            throw new AppException("From and to time are the same - leave both empty for all day.");
        }

        // A pasted category/product id from another tenant (or one whose row is gone) could
        // never match anything - refuse it so the operator is not left with a rule that
        // silently never applies.
        if (m.Scope == DiscountScope.Category
            && m.CategoryId is { } cid
            && !await db.Categories.AnyAsync(c => c.Id == cid, ct))
        {
            throw new AppException("That category no longer exists.");
        }
        if (m.Scope == DiscountScope.Product
            && m.ProductId is { } pid
            && !await db.Products.AnyAsync(p => p.Id == pid, ct))
        {
            throw new AppException("That product no longer exists.");
        }

        // An existing rule is loaded tracked, so the field assignments below are picked up by
        // SaveChangesAsync.
        DiscountRule r;
        if (m.Id is { } id)
        {
            r = await db.DiscountRules.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Discount rule");
        }
        else
        {
            // A new rule takes the tenant from the current context and is added before its fields
            // are filled in. Both paths then share the same assignments.
            r = new DiscountRule { TenantId = ctx.TenantId };
            db.DiscountRules.Add(r);
        }

        r.Name = name;
        r.IsActive = m.IsActive;
        r.AutoApply = m.AutoApply;
        r.Priority = m.Priority;
        r.Scope = m.Scope;
        // Ids that do not belong to the chosen scope are cleared. Switching a rule from Category
        // to Everything therefore leaves no stale CategoryId behind.
        r.CategoryId = m.Scope == DiscountScope.Category ? m.CategoryId : null;
        r.ProductId = m.Scope == DiscountScope.Product ? m.ProductId : null;
        r.BranchId = m.BranchId;
        r.CustomerKind = m.CustomerKind;
        r.RequiresCustomer = m.RequiresCustomer;
        r.Days = m.Days;
        r.FromMinute = from;
        r.ToMinute = to;
        r.ValidFrom = m.ValidFrom;
        r.ValidTo = m.ValidTo;
        r.MinQty = m.MinQty;
        r.MinBillAmount = m.MinBillAmount;
        r.Kind = m.Kind;
        r.Value = m.Value;
        r.MaxDiscountPerLine = m.MaxDiscountPerLine;
        r.Stackable = m.Stackable;
        r.Exclusive = m.Exclusive;
        r.AllowBelowCost = m.AllowBelowCost;
        // If saving throws, no audit entry is written.
        await db.SaveChangesAsync(ct);
        // A null Id on the edit model marks a creation. The detail line reads, for example,
        // "Lunch: Percent 10, active, auto."
        await audit.LogAsync(m.Id is null ? "Discount.Create" : "Discount.Update", "DiscountRule", r.Id,
            $"{r.Name}: {r.Kind} {r.Value:0.##}, {(r.IsActive ? "active" : "off")}{(r.AutoApply ? ", auto" : "")}.", ct);
        return r.Id;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Delete and restore share one lookup. The row is kept and only flagged, so ListAsync with
        // includeDeleted still returns it and RestoreAsync can clear the flag.
        DiscountRule r = await SoftDelete.FindAnyAsync(db.DiscountRules, ctx.TenantId, id, ct);
        r.IsDeleted = true;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Discount.Delete", "DiscountRule", r.Id, $"{r.Name} deleted.", ct);
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        DiscountRule r = await SoftDelete.FindAnyAsync(db.DiscountRules, ctx.TenantId, id, ct);
        // Restoring only clears the flag. IsActive and every other field stay as they were before
        // the delete.
        r.IsDeleted = false;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Discount.Restore", "DiscountRule", r.Id, $"{r.Name} restored.", ct);
    }

    // ------------------------------------------------------------------------
    // Applying rules to a sale
    // ------------------------------------------------------------------------

    /// <summary>
    /// Puts the automatic promotions on a sale's lines through <see cref="DiscountEngine"/>: each
    /// line's rule discount is added to its own discount, and the rule is named on the line.
    /// </summary>
    public async Task ApplyAsync(Sale sale, Tenant tenant, CancellationToken ct = default)
    {
        var rules = await ActiveRulesAsync(ct);
        if (rules.Count == 0 || sale.Lines.Count == 0) return;

        var outcomes = await EvaluateAsync(rules, sale.BranchId, sale.CustomerId, tenant.PricesIncludeTax,
            sale.Lines.Select(l => new BasketLine(l.ProductId, l.Quantity, l.UnitPrice, l.DiscountAmount, l.UnitCost, l.TaxRate)).ToList(), ct);
        foreach (var o in outcomes.Where(o => o.Amount > 0))
        {
            var line = sale.Lines[o.Index];
            line.DiscountAmount += o.Amount;
            line.DiscountRuleId = o.RuleId;
            line.DiscountRuleName = o.RuleName;
        }
    }

    /// <summary>The automatic discounts a basket would get now, per line, without saving anything.</summary>
    public async Task<IReadOnlyList<DiscountPreviewLineResult>> PreviewAsync(DiscountPreviewRequest req, CancellationToken ct = default)
    {
        var tenant = await settings.GetAsync(ct);
        var outcomes = await EvaluateAsync(await ActiveRulesAsync(ct), ctx.BranchId ?? Guid.Empty, req.CustomerId,
            tenant.PricesIncludeTax,
            req.Lines.Select(l => new BasketLine(l.ProductId, l.Quantity, l.UnitPrice, l.Discount, null, null)).ToList(), ct);
        return outcomes.Select(o => new DiscountPreviewLineResult(o.Index, o.Amount, o.RuleName)).ToList();
    }

    /// <summary>A basket line as the rules see it; a null cost or tax rate is taken from the product.</summary>
    private sealed record BasketLine(Guid ProductId, decimal Quantity, decimal UnitPrice, decimal Discount,
        decimal? UnitCost, decimal? TaxRate);

    /// <summary>
    /// Runs <see cref="DiscountEngine"/> over a basket. The price a rule sees is the line's price
    /// after the cashier's own discount; a line without its own cost is eligible only when its
    /// product is found.
    /// </summary>
    private async Task<IReadOnlyList<DiscountOutcome>> EvaluateAsync(List<DiscountRule> rules, Guid branchId,
        Guid? customerId, bool pricesIncludeTax, IReadOnlyList<BasketLine> basket, CancellationToken ct)
    {
        var ids = basket.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var perProduct = basket.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        var lines = basket.Select((l, i) =>
        {
            var p = products.GetValueOrDefault(l.ProductId);
            return new DiscountLine(i, l.ProductId, p?.CategoryId, p?.SubCategoryId, l.Quantity, perProduct[l.ProductId],
                l.Quantity > 0 ? (Money.Round(l.Quantity * l.UnitPrice) - l.Discount) / l.Quantity : 0,
                l.UnitCost ?? p?.CostPrice ?? 0, l.TaxRate ?? p?.TaxRate ?? 0, l.UnitCost is not null || p is not null);
        }).ToList();
        var context = new DiscountContext(branchId, customerId is not null, await CustomerKindAsync(customerId, ct),
            LocalNow, pricesIncludeTax, basket.Sum(l => Money.Round(l.Quantity * l.UnitPrice) - l.Discount));
        return DiscountEngine.Apply(rules, context, lines);
    }

    private DateTime LocalNow => clock.UtcNow + ReportService.LocalOffset;

    /// <summary>
    /// Only the IsActive and AutoApply flags are filtered here. Days, times, validity dates, branch
    /// and customer conditions are not checked by this query.
    /// </summary>
    private async Task<List<DiscountRule>> ActiveRulesAsync(CancellationToken ct) =>
        await db.DiscountRules.AsNoTracking()
            .Where(r => r.IsActive && r.AutoApply)
            .ToListAsync(ct);

    /// <summary>
    /// Returns null both when no customer id is passed and when no customer matches it.
    /// </summary>
    private async Task<CustomerKind?> CustomerKindAsync(Guid? customerId, CancellationToken ct) =>
        customerId is not { } id ? null : await db.Customers.AsNoTracking()
            .Where(c => c.Id == id).Select(c => (CustomerKind?)c.Kind).FirstOrDefaultAsync(ct);
}
