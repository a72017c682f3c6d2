/*
 * Imports CSV text for products, suppliers, customers, barcodes and opening stock, and exports
 * products, customers, suppliers, barcodes and stock balances back to CSV. Each import reads rows
 * with Csv.Read, refuses the file when a required column is missing, loads existing records into
 * case-insensitive lookup maps and then walks the rows, collecting errors tagged with their file
 * line. If any error was collected, the import returns zero counts and nothing is saved. Otherwise
 * master imports commit in one SaveChangesAsync, and opening stock goes to StockAdjustmentService
 * as one request. A dry run applies the same row checks but only counts what would be inserted or
 * updated.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Licensing;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Licensing;
using TelsaTia.Domain.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Imports;

/// <summary>
/// Onboarding by CSV. Customers bring masters from another system and a
/// stocktake; this is what lets them try the product without typing for days.
///
///   • A row that names something we do not have (an unknown unit or tax, a
///     barcode already used by another product) is refused, not invented.
///     Categories named in a product row are created when missing.
///   • Every import is validated in full before anything is written; the whole
///     file commits or none of it does.
///   • A dry run goes through the same validation and reports what would
///     happen, so the shopkeeper can see the count before committing.
///
/// Nothing here invents stock. Quantities arrive through the normal adjustment
/// workflow (opening stock).
/// </summary>
public sealed class ImportService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _currentContext;
    /// <summary>
    /// Used only by the opening stock import; the license service is consulted only when the
    /// product import would insert new products.
    /// </summary>
    private readonly StockAdjustmentService _adjustments;
    private readonly LicenseService _license;

    public ImportService(IAppDbContext db, ICurrentContext ctx,
        StockAdjustmentService adjustments, LicenseService license)
    {
        _db = db; _currentContext = ctx; _adjustments = adjustments; _license = license;
    }

    /// <summary>
    /// Header names match the columns the product import reads with Csv.Get; the second sample row
    /// leaves mrp and barcodes blank, which the import accepts.
    /// </summary>
    public const string ProductTemplate =
        "sku,name,category,sub_category,unit,tax,cost_price,selling_price,mrp,barcodes,track_batches,reorder_level,active\n" +
        "1001,Sunlight Soap 100g,Household,Soap,pcs,VAT,95,120,125,4791234567890,no,24,yes\n" +
        "2001,Red Rice,Grocery,Rice,kg,EXEMPT,180,220,,,no,50,yes\n";

    /// <summary>
    /// The second sample row has no code, so the supplier import generates an S-prefixed code for
    /// it; the quoted address keeps its comma inside one cell.
    /// </summary>
    public const string SupplierTemplate =
        "code,name,contact_person,phone,email,address,tax_no,payment_terms_days,notes,active\n" +
        "S0001,Ceylon Traders,Alex Morgan,0771234567,orders@ceylontraders.example,\"12 Main St, Colombo\",VAT123,30,,yes\n" +
        ",Lanka Foods,,0112223344,,,,14,,yes\n";

    public const string BarcodeTemplate =
        "sku,barcode,pack_qty\n" +
        "1001,4791234567890,1\n" +
        "1001,4791234567906,12\n"; // an inner pack for the same unit

    /// <summary>
    /// The 125.5 row only passes for a product whose unit allows decimals; the last row shows
    /// batch_no and expiry_date, which a batch-tracked product requires.
    /// </summary>
    public const string OpeningStockTemplate =
        "sku_or_barcode,quantity,unit_cost,batch_no,expiry_date\n" +
        "1001,48,95,,\n" +
        "2001,125.5,180,,\n" +
        "PAN500,200,4.2,B2409,2027-06-30\n";

    /// <summary>
    /// kind takes retail or trade; a blank kind is read as retail by the customer import.
    /// </summary>
    public const string CustomerTemplate =
        "code,name,phone,email,address,tax_no,kind,credit_limit,payment_terms_days,notes,active\n" +
        "C001,Morgan Stores,0771234567,morgan@example.com,\"123 Main St, Colombo\",,trade,50000,14,,yes\n" +
        "C002,Walk-in regular,0719876543,,,,retail,0,0,,yes\n";

    /// <summary>
    /// Products carry category and sub-category (two levels), a unit that
    /// brings its own decimal rule, a tax, both prices, MRP, several barcodes
    /// and a reorder level. Unknown unit/tax names are refused with the
    /// masters to create first; categories are created by name.
    /// </summary>
    public async Task<ImportResult> ImportProductsAsync(string csv, bool dryRun,
        CancellationToken ct = default)
    {
        // Csv.Read receives the product alias table, which is also used for the hint appended to a
        // missing-column message.
        var rows = Csv.Read(csv, out var headers, ImportAliases.Products);
        var errors = new List<ImportError>();
        // Only these three columns are required; every other column may be absent, and absent
        // columns read as blank cells.
        foreach (var required in new[] { "sku", "name", "selling_price" })
            if (!headers.Contains(required))
                errors.Add(new ImportError(1, $"Missing column '{required}'." + ImportAliases.Hint(ImportAliases.Products, required)));
        if (errors.Count > 0)
            return new ImportResult(dryRun, rows.Count, 0, 0, errors);
        // The cap is checked before any database read, so an oversized file costs no queries.
        if (rows.Count > 20_000)
            return new ImportResult(dryRun, rows.Count, 0, 0,
                new[] { new ImportError(1, "Import at most 20,000 rows per file.") });

        // Query filters are bypassed so soft-deleted products are loaded too, letting the
        // deleted-SKU check refuse their SKUs. The tenant filter is then applied by hand.
        var products = await _db.Products.IgnoreQueryFilters()
            .Where(p => p.TenantId == _currentContext.TenantId).ToListAsync(ct);
        // Grouping before ToDictionary avoids a duplicate-key exception when two stored SKUs
        // differ only in case; the first product of each group wins.
        var bySku = products.GroupBy(p => p.Sku, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Loaded with tracking and kept as a mutable list, because Match appends newly created
        // categories so later rows reuse them instead of creating the same name twice.
        var categories = await _db.Categories.ToListAsync(ct);
        var units = await _db.Units.AsNoTracking().ToListAsync(ct);
        var taxes = await _db.Taxes.AsNoTracking().ToListAsync(ct);
        // May be null when no tax is marked default; a blank tax cell then yields a null TaxId and
        // a tax rate of 0.
        var defaultTax = taxes.FirstOrDefault(t => t.IsDefault);
        var barcodeRows = await _db.ProductBarcodes.AsNoTracking().ToListAsync(ct);
        // Maps each barcode to the product that owns it, ignoring case. During an import or a dry
        // run the map also grows with codes assigned by earlier rows.
        var barcodeOwner = barcodeRows.GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().ProductId, StringComparer.OrdinalIgnoreCase);

        // A category by name (sub-category passes its parent), created when
        // missing: named, tenant-scoped, nothing else.
        Category Match(string name, Guid? parentId)
        {
            // A sub-category is matched under its parent's Id, so "Soap" under "Household" and
            // "Soap" under another parent stay separate categories.
            var existing = categories.FirstOrDefault(x => x.ParentId == parentId
                && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;
            var created = new Category { TenantId = _currentContext.TenantId, Name = name, ParentId = parentId };
            categories.Add(created);
            // In a dry run the category exists only in the local list, so later rows in the same
            // run still see it, and nothing is queued for the database.
            if (!dryRun) _db.Categories.Add(created);
            return created;
        }

        var seenSkus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inserted = 0; var updated = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var line = i + 2;
            var r = rows[i];
            var sku = Csv.Get(r, "sku"); var name = Csv.Get(r, "name");
            if (sku.Length == 0 || name.Length == 0) { errors.Add(new ImportError(line, "SKU and name are required.")); continue; }
            if (sku.Length > 40) { errors.Add(new ImportError(line, "SKU is longer than 40 characters.")); continue; }
            // Runs after the empty and length checks, so only SKUs that passed those checks are
            // recorded. A repeat is refused even when it differs only in case.
            if (!seenSkus.Add(sku)) { errors.Add(new ImportError(line, $"SKU {sku} appears twice in the file.")); continue; }
            if (!Csv.TryDecimal(Csv.Get(r, "selling_price"), out var price) || price < 0)
            { errors.Add(new ImportError(line, "selling_price is not a valid amount.")); continue; }
            // A blank cost stays 0 here, but on an existing product the Has check below leaves its
            // stored cost untouched.
            var cost = 0m;
            var costText = Csv.Get(r, "cost_price");
            if (costText.Length > 0 && (!Csv.TryDecimal(costText, out cost) || cost < 0))
            { errors.Add(new ImportError(line, "cost_price is not a valid amount.")); continue; }
            decimal? mrp = null;
            var mrpText = Csv.Get(r, "mrp");
            if (mrpText.Length > 0)
            {
                if (!Csv.TryDecimal(mrpText, out var m) || m < 0) { errors.Add(new ImportError(line, "mrp is not a valid amount.")); continue; }
                // An MRP of 0 sets no ceiling. With mrp 125, a selling price of 130 is refused and
                // 120 passes.
                if (m > 0 && price > m) { errors.Add(new ImportError(line, "selling_price is above mrp.")); continue; }
                mrp = m;
            }
            var reorder = 0m;
            var reorderText = Csv.Get(r, "reorder_level");
            if (reorderText.Length > 0 && !Csv.TryDecimal(reorderText, out reorder))
            { errors.Add(new ImportError(line, "reorder_level is not a number.")); continue; }
            // Unit brings its own decimal rule; "pcs" is used when no unit is
            // given.
            var unitKey = Csv.Get(r, "unit");
            // With a blank unit cell the unit coded "pcs" is looked up, and no error is raised
            // even if it does not exist. A given unit matches either its code or its name.
            var unit = unitKey.Length == 0 ? units.FirstOrDefault(u => u.Code == "pcs")
                : units.FirstOrDefault(u => string.Equals(u.Code, unitKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.Name, unitKey, StringComparison.OrdinalIgnoreCase));
            if (unitKey.Length > 0 && unit is null)
            { errors.Add(new ImportError(line, $"Unknown unit '{unitKey}'. Add it under Masters → Units first.")); continue; }
            // Tax: a named tax, or the catalog default when the column is blank.
            var taxKey = Csv.Get(r, "tax");
            // A given tax matches either its code or its name, ignoring case; a blank cell takes
            // the default tax.
            var tax = taxKey.Length == 0 ? defaultTax : taxes.FirstOrDefault(t =>
                string.Equals(t.Code, taxKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t.Name, taxKey, StringComparison.OrdinalIgnoreCase));
            if (taxKey.Length > 0 && tax is null)
            { errors.Add(new ImportError(line, $"Unknown tax '{taxKey}'. Add it under Masters → Taxes first.")); continue; }
            // Barcodes: several per product, separated by space, semicolon or
            // pipe; a barcode owned by another product is refused.
            var codeTexts = Csv.Get(r, "barcodes").Split(new[] { ' ', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            // Distinct removes repeats within the cell before the ownership check, so "123;123"
            // adds one barcode.
            var codes = codeTexts.Distinct().ToList();
            bySku.TryGetValue(sku, out var existing);
            if (existing is not null && existing.IsDeleted) { errors.Add(new ImportError(line, $"SKU {sku} belongs to a deleted product. Restore it first.")); continue; }
            // A code already mapped to this same product passes; for a new product existing is
            // null, so any mapped code counts as owned by another product.
            var stolen = codes.FirstOrDefault(c => barcodeOwner.TryGetValue(c, out var owner)
                && owner != existing?.Id);
            if (stolen is not null) { errors.Add(new ImportError(line, $"Barcode {stolen} belongs to another product.")); continue; }

            Category? cat = null, sub = null;
            var catName = Csv.Get(r, "category");
            if (catName.Length > 0)
            {
                // Sub-category is only looked at when a category is given, and it is created under
                // that category.
                cat = Match(catName, null);
                var subName = Csv.Get(r, "sub_category");
                if (subName.Length > 0) sub = Match(subName, cat.Id);
            }

            // A new product takes every column; an existing one only those
            // the row fills in.
            bool Has(string column) => existing is null || Csv.Get(r, column).Length > 0;

            // The dry run stops here, after every row check, and counts without creating or
            // changing any entity.
            if (dryRun)
            {
                var dryOwner = existing?.Id ?? Guid.NewGuid();
                foreach (var code in codes) barcodeOwner.TryAdd(code, dryOwner);
                if (existing is null) inserted++; else updated++;
                continue;
            }
            // A new product is added to the context at once and filled in below; existing ones are
            // tracked because they were loaded without AsNoTracking.
            var entity = existing ?? _db.Products.Add(new Product
            {
                TenantId = _currentContext.TenantId, Sku = sku,
            }).Entity;
            // Keeps the SKU map current for the rest of the loop.
            if (existing is null) { bySku[sku] = entity; inserted++; } else updated++;
            entity.Name = name; entity.SellingPrice = price;
            // Name and selling price are always overwritten because both are required; the other
            // fields go through Has.
            if (Has("cost_price")) entity.CostPrice = cost;
            if (Has("mrp")) entity.Mrp = mrp;
            if (Has("reorder_level")) entity.ReorderLevel = reorder;
            if (Has("category")) { entity.CategoryId = cat?.Id; entity.SubCategoryId = sub?.Id; }
            else if (Has("sub_category")) errors.Add(new ImportError(line, "Give the category together with sub_category."));
            // The unit's AllowDecimal flag is copied onto the product, and opening stock later
            // uses it to refuse fractional quantities. Without a unit, the text "pcs" and whole
            // quantities are stored.
            if (Has("unit")) { entity.UnitId = unit?.Id; entity.Unit = unit?.Code ?? "pcs";
                entity.AllowDecimalQty = unit?.AllowDecimal ?? false; }
            if (Has("tax")) { entity.TaxId = tax?.Id; entity.TaxRate = tax?.Rate ?? 0m; }
            var batchText = Csv.Get(r, "track_batches");
            // track_batches and active change only when their cells are filled, even for new
            // products, so a blank cell leaves the entity's own initial value.
            if (batchText.Length > 0) entity.TrackBatches = Csv.IsTrue(batchText);
            var actText = Csv.Get(r, "active");
            if (actText.Length > 0) entity.IsActive = Csv.IsTrue(actText);
            // Barcodes added, never removed: codes already printed on products
            // out in the field must keep scanning.
            foreach (var code in codes.Where(c => !barcodeOwner.ContainsKey(c)))
            {
                _db.ProductBarcodes.Add(new ProductBarcode
                {
                    TenantId = _currentContext.TenantId, ProductId = entity.Id, Code = code,
                });
                // Recording the new owner makes a later row that names the same code for a
                // different product fail the ownership check.
                barcodeOwner[code] = entity.Id;
            }
        }

        // Any row error voids the whole file; entities added to the context above are never saved
        // because SaveChangesAsync is skipped.
        if (errors.Count > 0)
            return new ImportResult(dryRun, rows.Count, 0, 0, errors);
        if (inserted > 0)
        {
            try { await _license.RequireHeadroomAsync(LimitKind.Products, inserted, ct); }
            catch (AppException ex) { return new ImportResult(dryRun, rows.Count, 0, 0, new[] { new ImportError(0, ex.Message) }); }
        }
        if (!dryRun)
            await _db.SaveChangesAsync(ct);
        return new ImportResult(dryRun, rows.Count, inserted, updated, errors);
    }

    public async Task<ImportResult> ImportOpeningStockAsync(Guid branchId, string csv, bool dryRun,
        CancellationToken ct = default)
    {
        // The opening stock import has no row cap, unlike the other imports.
        var rows = Csv.Read(csv, out var headers, ImportAliases.OpeningStock);
        var errors = new List<ImportError>();
        // A file with a plain sku column is accepted in place of sku_or_barcode.
        if (!headers.Contains("sku_or_barcode") && !headers.Contains("sku"))
            errors.Add(new ImportError(1, "Missing column 'sku_or_barcode'." + ImportAliases.Hint(ImportAliases.OpeningStock, "sku_or_barcode")));
        if (!headers.Contains("quantity"))
            errors.Add(new ImportError(1, "Missing column 'quantity'." + ImportAliases.Hint(ImportAliases.OpeningStock, "quantity")));
        if (errors.Count > 0) return new ImportResult(dryRun, rows.Count, 0, 0, errors);

        var products = await _db.Products.AsNoTracking().ToListAsync(ct);
        // Products are loaded without bypassing query filters, so only products those filters let
        // through can receive stock.
        var bySku = products.GroupBy(p => p.Sku, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byId = products.ToDictionary(p => p.Id);
        var barcodes = (await _db.ProductBarcodes.AsNoTracking().ToListAsync(ct))
            .GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().ProductId, StringComparer.OrdinalIgnoreCase);
        var lines = new List<StockAdjustmentLineRequest>();
        for (var i = 0; i < rows.Count; i++)
        {
            var line = i + 2; var r = rows[i];
            // Reads sku_or_barcode first and falls back to the sku cell when it is blank.
            var code = Csv.Get(r, "sku_or_barcode"); if (code.Length == 0) code = Csv.Get(r, "sku");
            var product = bySku.GetValueOrDefault(code);
            // A SKU match wins over a barcode match. A value that is not a SKU is looked up as a
            // barcode, and its owning product is fetched by Id.
            if (product is null && barcodes.TryGetValue(code, out var byBarcode)) product = byId.GetValueOrDefault(byBarcode);
            if (product is null) { errors.Add(new ImportError(line, $"No product with SKU or barcode '{code}'.")); continue; }
            if (!Csv.TryDecimal(Csv.Get(r, "quantity"), out var qty) || qty <= 0) { errors.Add(new ImportError(line, "quantity must be above zero.")); continue; }
            // Example: 125.5 for a product stocked in whole pcs is refused; 125.5 kg passes when
            // the unit allowed decimals.
            if (!product.AllowDecimalQty && qty != decimal.Truncate(qty))
            { errors.Add(new ImportError(line, $"{product.Name} uses whole {product.Unit}.")); continue; }
            // A blank unit_cost uses the product's cost price; a filled one must parse and be zero
            // or more.
            var cost = product.CostPrice;
            var costText = Csv.Get(r, "unit_cost");
            if (costText.Length > 0 && (!Csv.TryDecimal(costText, out cost) || cost < 0)) { errors.Add(new ImportError(line, "unit_cost is not valid.")); continue; }
            var batch = Csv.Get(r, "batch_no");
            DateOnly? expiry = null;
            var expiryText = Csv.Get(r, "expiry_date");
            if (expiryText.Length > 0)
            {
                // Three layouts are accepted under the invariant culture, so 2027-06-30,
                // 30/06/2027 and 30/6/2027 give the same date.
                if (!DateOnly.TryParseExact(expiryText, new[] { "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var exp))
                { errors.Add(new ImportError(line, "expiry_date must be yyyy-mm-dd.")); continue; }
                expiry = exp;
            }
            // Checked after the expiry parse, so a batch-tracked row with a bad date reports the
            // date error first.
            if (product.TrackBatches && batch.Length == 0) { errors.Add(new ImportError(line, $"{product.Name} is batch-tracked: batch_no is required.")); continue; }
            lines.Add(new StockAdjustmentLineRequest(product.Id, qty, cost, batch.Length == 0 ? null : batch, expiry));
        }
        // In a dry run, or when any row failed, no adjustment is created; the dry-run count of
        // lines is reported as inserted.
        if (errors.Count > 0 || dryRun) return new ImportResult(dryRun, rows.Count, errors.Count > 0 ? 0 : lines.Count, 0, errors);
        // All valid lines go to the adjustment service in one request with reason OpeningStock,
        // and the resulting document number is returned with the counts.
        var doc = await _adjustments.CreateAsync(new StockAdjustmentRequest(branchId, AdjustmentReason.OpeningStock,
            "CSV import", "Opening stock import", lines), ct);
        return new ImportResult(false, rows.Count, lines.Count, 0, errors, doc.DocumentNo);
    }

    public async Task<ImportResult> ImportCustomersAsync(string csv, bool dryRun,
        CancellationToken ct = default)
    {
        var rows = Csv.Read(csv, out var headers, ImportAliases.Customers);
        // Only name is required for customers; the check happens before the row cap.
        if (!headers.Contains("name"))
            return new ImportResult(dryRun, rows.Count, 0, 0,
                new[] { new ImportError(1, "Missing column 'name'." + ImportAliases.Hint(ImportAliases.Customers, "name")) });
        if (rows.Count > 20_000)
            return new ImportResult(dryRun, rows.Count, 0, 0, new[] { new ImportError(1, "Import at most 20,000 rows per file.") });

        var errors = new List<ImportError>();
        // Customers without a code are left out, so code matching never sees them; code keys are
        // compared ignoring case.
        var customers = await _db.Customers.Where(c => c.Code != null).ToListAsync(ct);
        var byCode = customers.ToDictionary(c => c.Code!, StringComparer.OrdinalIgnoreCase);
        // Phone keys are grouped with exact comparison, so the first customer with a given phone
        // wins.
        var byPhone = (await _db.Customers.Where(c => c.Phone != null).ToListAsync(ct))
            .GroupBy(c => c.Phone!).ToDictionary(g => g.Key, g => g.First());
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var created = 0; var updated = 0;

        for (var i = 0; i < rows.Count; i++)
        {
            var line = i + 2; var r = rows[i];
            var name = Csv.Get(r, "name");
            if (name.Length == 0) { errors.Add(new ImportError(line, "name is required.")); continue; }
            var code = Csv.Get(r, "code");
            // Only non-blank codes are checked for repeats; several rows without a code are
            // allowed.
            if (code.Length > 0 && !seenCodes.Add(code)) { errors.Add(new ImportError(line, $"Code {code} appears twice in the file.")); continue; }
            decimal creditLimit = 0;
            if (Csv.Get(r, "credit_limit") is { Length: > 0 } limitText && (!Csv.TryDecimal(limitText, out creditLimit) || creditLimit < 0))
            { errors.Add(new ImportError(line, "credit_limit is not a valid amount.")); continue; }
            var terms = 0;
            if (Csv.Get(r, "payment_terms_days") is { Length: > 0 } termsText && !int.TryParse(termsText, out terms))
            { errors.Add(new ImportError(line, "payment_terms_days is not a whole number.")); continue; }
            // A blank kind means Retail; text that does not parse as a CustomerKind yields null
            // and the row is refused.
            CustomerKind? kind = Csv.Get(r, "kind") is { Length: > 0 } kindText
                ? Enum.TryParse<CustomerKind>(kindText, ignoreCase: true, out var parsed) ? parsed : null
                : CustomerKind.Retail;
            if (kind is null) { errors.Add(new ImportError(line, $"kind must be 'retail' or 'trade', not '{Csv.Get(r, "kind")}'.")); continue; }

            // Found by code, or by phone when no code was given; an unmatched
            // row becomes a new customer rather than silently attaching to
            // whoever happens to share a name.
            Customer? existing = code.Length > 0 ? byCode.GetValueOrDefault(code)
                : Csv.Get(r, "phone") is { Length: > 0 } ph ? byPhone.GetValueOrDefault(ph) : null;
            // A row with a code never falls back to phone, so a code not found creates a new
            // customer even when its phone matches someone.
            if (dryRun) { if (existing is null) created++; else updated++; continue; }
            var entity = existing ?? new Customer
            {
                TenantId = _currentContext.TenantId,
            };
            if (existing is null) { _db.Customers.Add(entity); created++; } else updated++;
            // A blank code keeps the customer's existing code instead of clearing it.
            entity.Code = code.Length == 0 ? entity.Code : code;
            // Kind, credit limit and terms are always written, so blank cells set retail and 0 on
            // an existing customer; the text fields below change only when filled.
            entity.Name = name; entity.Kind = kind.Value; entity.CreditLimit = creditLimit;
            entity.PaymentTermsDays = terms;
            entity.Phone = Csv.Get(r, "phone") is { Length: > 0 } p ? p : entity.Phone;
            entity.Email = Csv.Get(r, "email") is { Length: > 0 } e ? e : entity.Email;
            entity.Address = Csv.Get(r, "address") is { Length: > 0 } a ? a : entity.Address;
            entity.TaxNo = Csv.Get(r, "tax_no") is { Length: > 0 } tx ? tx : entity.TaxNo;
            if (Csv.Get(r, "notes").Length > 0) entity.Notes = Csv.Get(r, "notes");
            if (Csv.Get(r, "active") is { Length: > 0 } act) entity.IsActive = Csv.IsTrue(act);
        }
        // One bad row discards the whole file, including customers already added to the context.
        if (errors.Count > 0) return new ImportResult(dryRun, rows.Count, 0, 0, errors);
        if (!dryRun) await _db.SaveChangesAsync(ct);
        return new ImportResult(dryRun, rows.Count, created, updated, errors);
    }

    // ---- export ------------------------------------------------------------

    public async Task<string> ExportProductsAsync(CancellationToken ct = default)
    {
        // Id-to-name and Id-to-code maps turn foreign keys into the names and codes the product
        // import accepts.
        var categories = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var units = await _db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code, ct);
        var taxes = await _db.Taxes.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Code, ct);
        var barcodes = (await _db.ProductBarcodes.AsNoTracking().ToListAsync(ct))
            .GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => string.Join(' ', g.Select(b => b.Code)));
        var products = await _db.Products.AsNoTracking().OrderBy(p => p.Sku).ToListAsync(ct);
        string[] headers = { "sku", "name", "category", "sub_category", "unit", "tax",
            "cost_price", "selling_price", "mrp", "barcodes", "track_batches", "reorder_level", "active" };
        // Columns follow ProductTemplate, numbers use the invariant culture, flags are written as
        // yes/no, and barcodes are joined by spaces, one of the separators the product import
        // splits on.
        return Csv.Write(headers, products.Select(p => new[]
        {
            p.Sku, p.Name,
            p.CategoryId is { } cat ? categories.GetValueOrDefault(cat) : "",
            p.SubCategoryId is { } sub ? categories.GetValueOrDefault(sub) : "",
            p.UnitId is { } u ? units.GetValueOrDefault(u, p.Unit) : units.GetValueOrDefault(Guid.Empty, p.Unit),
            p.TaxId is { } t ? taxes.GetValueOrDefault(t) : "",
            p.CostPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
            p.SellingPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
            p.Mrp?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            barcodes.GetValueOrDefault(p.Id, ""),
            p.TrackBatches ? "yes" : "no",
            p.ReorderLevel.ToString(System.Globalization.CultureInfo.InvariantCulture),
            p.IsActive ? "yes" : "no",
        }));
    }

    public async Task<string> ExportCustomersAsync(CancellationToken ct = default)
    {
        // Ordered by name; kind is written in lower case, which the import parses ignoring case.
        var customers = await _db.Customers.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct);
        string[] headers = { "code", "name", "phone", "email", "address", "tax_no", "kind",
            "credit_limit", "payment_terms_days", "notes", "active" };
        return Csv.Write(headers, customers.Select(c => new[]
        {
            c.Code ?? "", c.Name, c.Phone ?? "", c.Email ?? "", c.Address ?? "", c.TaxNo ?? "",
            c.Kind.ToString().ToLowerInvariant(),
            c.CreditLimit.ToString(System.Globalization.CultureInfo.InvariantCulture),
            c.PaymentTermsDays.ToString(System.Globalization.CultureInfo.InvariantCulture), c.Notes ?? "", c.IsActive ? "yes" : "no",
        }));
    }

    /// <summary>
    /// Two-step purchases want a supplier set imported before they issue a
    /// PO. A code whose name already belongs to a supplier with another code
    /// is refused: the value of a supplier master is that it stays spelled
    /// one way.
    /// </summary>
    public async Task<ImportResult> ImportSuppliersAsync(string csv, bool dryRun, CancellationToken ct = default)
    {
        var rows = Csv.Read(csv, out var headers, ImportAliases.Suppliers);
        if (!headers.Contains("name"))
            return new ImportResult(dryRun, rows.Count, 0, 0, new[] { new ImportError(1, "Missing column 'name'." + ImportAliases.Hint(ImportAliases.Suppliers, "name")) });
        if (rows.Count > 20_000)
            return new ImportResult(dryRun, rows.Count, 0, 0, new[] { new ImportError(1, "Import at most 20,000 rows per file.") });

        var errors = new List<ImportError>();
        // Soft-deleted suppliers are included so a file can bring one back; the restore happens
        // when the row sets IsDeleted to false.
        var existing = await _db.Suppliers.IgnoreQueryFilters()
            .Where(x => x.TenantId == _currentContext.TenantId).ToListAsync(ct);
        var byCode = existing.GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byName = existing.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Generated codes continue past existing SXXXX so a free-text supplier
        // picked up later never collides with an imported one.
        var next = (existing.Select(x => x.Code).Where(c => c.Length > 1 && (c[0] == 'S' || c[0] == 's')
            && int.TryParse(c.AsSpan(1), out _)).Select(c => int.Parse(c.AsSpan(1))).DefaultIfEmpty(0).Max()) + 1;
        // Example: with stored codes S0007, S0012 and X9, next starts at 13 and gives S0013. A
        // code already present in byCode is skipped and the counter moves on.
        string NextCode() { string c; do { c = $"S{next++:0000}"; } while (byCode.ContainsKey(c)); return c; }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var created = 0; var updated = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var line = i + 2; var r = rows[i];
            var name = Csv.Get(r, "name");
            if (name.Length == 0) { errors.Add(new ImportError(line, "name is required.")); continue; }
            // Codes are upper-cased, so s0001 and S0001 in a file name the same supplier.
            var code = Csv.Get(r, "code").ToUpperInvariant();
            if (code.Length > 20) { errors.Add(new ImportError(line, "code is longer than 20 characters.")); continue; }
            // The c: and n: prefixes keep a code and a name from colliding in one set, so a
            // blank-code row is checked for duplicates by name instead.
            if (!seen.Add(code.Length > 0 ? $"c:{code}" : $"n:{name}"))
            { errors.Add(new ImportError(line, $"{(code.Length > 0 ? $"Code {code}" : name)} appears twice in the file.")); continue; }
            var terms = 0;
            var termsText = Csv.Get(r, "payment_terms_days");
            if (termsText.Length > 0 && (!int.TryParse(termsText, out terms) || terms < 0))
            { errors.Add(new ImportError(line, "payment_terms_days is not a whole number.")); continue; }

            // A row with a code matches by code only; a row without one matches by name.
            var entity = code.Length > 0 ? byCode.GetValueOrDefault(code) : byName.GetValueOrDefault(name);
            // Example: a file row with code S0100 named like a supplier stored as S0002 is refused
            // rather than creating a second supplier with the same name.
            if (code.Length > 0 && entity is null && byName.TryGetValue(name, out var clash) && clash.Code != code)
            { errors.Add(new ImportError(line, $"A supplier called '{name}' already exists with code {clash.Code}; use that code or a different name.")); continue; }
            if (dryRun) { if (entity is null) created++; else updated++; continue; }
            // A row without a code that matched nobody is created with a generated code.
            var target = entity ?? _db.Suppliers.Add(new Supplier
            { TenantId = _currentContext.TenantId, Code = code.Length > 0 ? code : NextCode() }).Entity;
            // Registering the new supplier lets NextCode skip its code and lets a later blank-code
            // row with the same name update it.
            if (entity is null) { created++; byCode[target.Code] = target; byName[name] = target; }
            else updated++;
            target.Name = name;
            if (Csv.Get(r, "contact_person").Length > 0) target.ContactPerson = Csv.Get(r, "contact_person");
            if (Csv.Get(r, "phone").Length > 0) target.Phone = Csv.Get(r, "phone");
            if (Csv.Get(r, "email").Length > 0) target.Email = Csv.Get(r, "email");
            if (Csv.Get(r, "address").Length > 0) target.Address = Csv.Get(r, "address");
            if (Csv.Get(r, "tax_no").Length > 0) target.TaxNo = Csv.Get(r, "tax_no");
            if (Csv.Get(r, "payment_terms_days").Length > 0) target.PaymentTermsDays = terms;
            if (Csv.Get(r, "notes").Length > 0) target.Notes = Csv.Get(r, "notes");
            if (Csv.Get(r, "active").Length > 0) target.IsActive = Csv.IsTrue(Csv.Get(r, "active"));
            // Every supplier named in a committed file is undeleted, whether it was created or
            // matched.
            target.IsDeleted = false;
        }
        if (errors.Count > 0)
            return new ImportResult(dryRun, rows.Count, 0, 0, errors);
        if (!dryRun) await _db.SaveChangesAsync(ct);
        return new ImportResult(dryRun, rows.Count, created, updated, errors);
    }

    public async Task<string> ExportSuppliersAsync(CancellationToken ct = default)
    {
        // Columns match SupplierTemplate, so an exported file has the import's headers.
        var rows = await _db.Suppliers.AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct);
        return Csv.Write(new[] { "code", "name", "contact_person", "phone", "email", "address", "tax_no", "payment_terms_days", "notes", "active" },
            rows.Select(s => new[] { s.Code, s.Name, s.ContactPerson ?? "", s.Phone ?? "", s.Email ?? "", s.Address ?? "", s.TaxNo ?? "", s.PaymentTermsDays.ToString(System.Globalization.CultureInfo.InvariantCulture), s.Notes ?? "", s.IsActive ? "yes" : "no" }));
    }

    // ---- barcodes ------------------------------------------------------------

    public async Task<ImportResult> ImportBarcodesAsync(string csv, bool dryRun, CancellationToken ct = default)
    {
        // Unlike the other imports, missing columns are checked before the row cap, and both
        // checks run before any query.
        var rows = Csv.Read(csv, out var headers, ImportAliases.Barcodes);
        var errors = new List<ImportError>();
        foreach (var required in new[] { "sku", "barcode" })
            if (!headers.Contains(required)) errors.Add(new ImportError(1, $"Missing column '{required}'." + ImportAliases.Hint(ImportAliases.Barcodes, required)));
        if (errors.Count > 0) return new ImportResult(dryRun, rows.Count, 0, 0, errors);
        if (rows.Count > 20_000) return new ImportResult(dryRun, rows.Count, 0, 0, new[] { new ImportError(1, "Import at most 20,000 rows per file.") });
        var products = (await _db.Products.AsNoTracking().ToListAsync(ct))
            .GroupBy(p => p.Sku, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Deleted barcode rows are loaded as well, so a code that was soft-deleted can be revived
        // for any product instead of failing a unique insert.
        var existing = (await _db.ProductBarcodes.IgnoreQueryFilters().Where(b => b.TenantId == _currentContext.TenantId).ToListAsync(ct))
            .GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Records which product each code was given to earlier in this file. It is filled before
        // the dry-run exit, so dry runs catch a code assigned to two products.
        var fileOwner = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var inserted = 0; var updated = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var line = i + 2; var r = rows[i];
            var sku = Csv.Get(r, "sku"); var code = Csv.Get(r, "barcode");
            if (!products.TryGetValue(sku, out var product)) { errors.Add(new ImportError(line, $"No product with SKU '{sku}'.")); continue; }
            // Accepts only printable ASCII from '!' to '~', which excludes spaces, tabs and
            // non-ASCII characters.
            if (code.Length == 0 || code.Length > 40 || code.Any(ch => ch is < '!' or > '~')) { errors.Add(new ImportError(line, $"{sku}: barcode must be 1-40 visible characters, no spaces.")); continue; }
            var pack = 1m;
            if (Csv.Get(r, "pack_qty") is { Length: > 0 } packText && (!Csv.TryDecimal(packText, out pack) || pack <= 0))
            { errors.Add(new ImportError(line, $"{sku}: pack_qty must be a positive number.")); continue; }
            if (fileOwner.TryGetValue(code, out var again) && again != product.Id) { errors.Add(new ImportError(line, $"Barcode {code} is given to two different products in this file.")); continue; }
            fileOwner[code] = product.Id;
            var mine = existing.GetValueOrDefault(code);
            // A deleted row is not treated as owned, so its code may move to the product named in
            // the file.
            if (mine is not null && mine.ProductId != product.Id && !mine.IsDeleted)
            { errors.Add(new ImportError(line, $"Barcode {code} already belongs to another product.")); continue; }
            // An identical live row is skipped without counting, so re-importing an export reports
            // no changes.
            if (mine is not null && mine.ProductId == product.Id && !mine.IsDeleted && mine.PackQty == pack) continue; // already there
            // An existing row whose pack quantity differs or that is deleted counts as updated; a
            // missing code counts as inserted.
            if (dryRun) { if (mine is null) inserted++; else updated++; continue; }
            if (mine is null)
            {
                var row = new ProductBarcode { TenantId = _currentContext.TenantId, ProductId = product.Id, Code = code, PackQty = pack };
                _db.ProductBarcodes.Add(row);
                // The new row enters the lookup so a repeat of the same code and pack later in the
                // file is skipped as already there.
                existing[code] = row;
                inserted++;
            }
            else { mine.ProductId = product.Id; mine.PackQty = pack; mine.IsDeleted = false; updated++; }
        }
        if (errors.Count > 0) return new ImportResult(dryRun, rows.Count, 0, 0, errors);
        if (!dryRun) await _db.SaveChangesAsync(ct);
        return new ImportResult(dryRun, rows.Count, inserted, updated, errors);
    }

    public async Task<string> ExportBarcodesAsync(CancellationToken ct = default)
    {
        var products = await _db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, ct);
        // Barcodes whose product is not returned by the product query are dropped, so every row
        // has a SKU and name.
        var rows = (await _db.ProductBarcodes.AsNoTracking().ToListAsync(ct))
            .Where(b => products.ContainsKey(b.ProductId))
            .OrderBy(b => products[b.ProductId].Sku).ThenBy(b => b.Code).ToList();
        return Csv.Write(new[] { "sku", "name", "barcode", "pack_qty" },
            rows.Select(b => new[] { products[b.ProductId].Sku, products[b.ProductId].Name, b.Code, b.PackQty.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
    }

    /// <summary>
    /// Stock on hand per branch and stock-tracked product, with its cost price
    /// and stock value, optionally for one branch.
    /// </summary>
    public async Task<string> ExportStockAsync(Guid? branchId, CancellationToken ct = default)
    {
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Code, ct);
        // Only stock-tracked products are exported; balances for other products are filtered out
        // below.
        var products = await _db.Products.AsNoTracking().Where(p => p.TrackStock).ToDictionaryAsync(p => p.Id, ct);
        var categories = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var query = _db.StockBalances.AsNoTracking().AsQueryable();
        if (branchId is { } b) query = query.Where(x => x.BranchId == b);
        // With a branch given, the filter runs in the database; otherwise balances for every
        // branch are read.
        var balances = await query.Select(x => new { x.BranchId, x.ProductId, x.OnHand }).ToListAsync(ct);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Balances are summed per branch and product, so several balance rows for one pair become
        // one line; rows are sorted by branch code, then SKU.
        var rows = balances.GroupBy(x => new { x.BranchId, x.ProductId })
            .Select(g => new { g.Key.BranchId, g.Key.ProductId, OnHand = g.Sum(x => x.OnHand) })
            .Where(x => products.ContainsKey(x.ProductId))
            .OrderBy(x => branches.GetValueOrDefault(x.BranchId, "")).ThenBy(x => products[x.ProductId].Sku).ToList();
        return Csv.Write(new[] { "branch_code", "sku", "name", "category", "on_hand", "cost_price", "stock_value" },
            rows.Select(x =>
            {
                // Stock value is on hand times cost, rounded to 2 places with Math.Round's default
                // to-even rule: 3 × 4.215 = 12.645 becomes 12.64.
                var p = products[x.ProductId];
                return new[]
                {
                    branches.GetValueOrDefault(x.BranchId, ""), p.Sku, p.Name,
                    p.CategoryId is { } c ? categories.GetValueOrDefault(c, "") ?? "" : "",
                    x.OnHand.ToString(inv), p.CostPrice.ToString(inv),
                    (Math.Round(x.OnHand * p.CostPrice, 2)).ToString(inv),
                };
            }));
    }
}
