/*
 * Turns comma-separated text into rows keyed by normalised column name, and turns rows back into
 * comma-separated text, for the bulk importers. Read strips a leading byte order mark and hands
 * the text to Parse, which splits it into raw cells while respecting quotes. Read then normalises
 * the first row into headers, renames alias spellings through Canonical, and keys each later row
 * by those headers. Write goes the other way and passes every header and cell through Escape.
 * ImportAliases supplies the per-import alias maps that Read accepts and that Hint turns into
 * message text, while ImportResult and ImportError carry an import's outcome.
 */
namespace TelsaTia.Application.Imports;

using System.Globalization;

/// <summary>
/// Dependency-free CSV reader + writer for the bulk-import / import-template pipeline.
///
/// Deliberately not a third-party library, and deliberately small. Rows are read as records with
/// named columns rather than by position, so reordering the columns of a file cannot shift a value
/// into the wrong field, and a value is absent only when its column is absent.
///
/// Handles the cases real POS exports produce: a UTF-8 BOM on the first header (the default on
/// Microsoft Excel for Windows, so the natural way these files arrive), quoted fields, embedded commas
/// and newlines, doubled quotes, CRLF or LF, blank cells kept as empty strings rather than dropped.
/// Not handled, on purpose: multi-character delimiters and fixed-width files — a pricing sheet is
/// comma separated and that is what every ERP exports.
/// </summary>
public static class Csv
{
	/// <summary>
	/// Read rows as records with named columns. Empty — rather than missing — for a column a file left
	/// blank, so a caller can tell an empty cell from an absent column by checking the returned
	/// <paramref name="headers"/>.
	/// </summary>
	public static List<Dictionary<string, string>> Read(string text, out List<string> headers, IReadOnlyDictionary<string, string>? aliases = null)
	{
		// TrimStart drops every leading byte order mark before parsing, so the mark never becomes
		// part of the first header name and a lookup of that header still matches.
		var all = Parse(text.TrimStart('\uFEFF'));
		// Normalise header names: trim, lower-case, spaces and hyphens -> underscore, so "Selling Price"
		// and "selling_price" refer to the same column.
		// A header can also spell the column with a name the file's supplier used; map those onto
		// the canonical name the rows are read by, so a caller sees one field and no whole-file
		// import rejection. An alias whose canonical name a header already carries is not remapped.
		headers = all.Count == 0 ? new List<string>() : Canonical(all[0].Select(Normalise).ToList(), aliases);
		// The first parsed record is the header row, so data records start at the second one,
		// hence the Skip(1) below.
		var rows = new List<Dictionary<string, string>>();
		foreach (var r in all.Skip(1))
		{
			// A blank line anywhere parses as a single empty cell, and a line of bare commas
			// parses as several empty cells, so both are skipped by this test.
			if (r.All(string.IsNullOrWhiteSpace)) continue;       // skip a blank line at the end
			// The case-insensitive comparer lets Get(row, "SKU") find the "sku" column.
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// The header count decides the width of every row: cells beyond it are dropped, and
			// missing trailing cells become "". For example, headers sku,name with a record of
			// just "A1" give name = "". If two headers share a name, the later column overwrites
			// the earlier one in the dictionary.
			for (var c = 0; c < headers.Count; c++)
				d[headers[c]] = c < r.Count ? r[c].Trim() : "";
			rows.Add(d);
		}
		return rows;
	}

	/// <summary>
	/// For example, " Selling-Price " becomes "selling_price".
	/// </summary>
	static string Normalise(string h) => h.Trim().ToLowerInvariant().Replace(' ', '_').Replace("-", "_");

	/// <summary>
	/// Rename headers the file spelled differently onto the one canonical name the importer reads:
	/// <c>item_code,price</c> becomes <c>sku,selling_price</c> with the product aliases. An alias whose
	/// target a header already carries is left alone — two source columns resolving to the same
	/// canonical name would make every row ambiguous, and the honest outcome is one field, not a rejection.
	/// </summary>
	static List<string> Canonical(List<string> normalised, IReadOnlyDictionary<string, string>? aliases)
	{
		// Without a map, the normalised headers are used unchanged.
		if (aliases is null) return normalised;
		// The set starts with every header the file already has, so an alias whose canonical name
		// is already present fails the Add below and keeps its own name.
		var have = new HashSet<string>(normalised);
		var outHeaders = new List<string>(normalised.Count);
		// For example, item_code,plu with the product map gives sku,plu: item_code claims sku
		// first, and plu's Add(sku) then returns false. Likewise, item_code,sku stays
		// item_code,sku.
		foreach (var h in normalised)
			outHeaders.Add(aliases.TryGetValue(h, out var canonical) && have.Add(canonical) ? canonical : h);
		return outHeaders;
	}

	/// <summary>
	/// Parse works in a single pass over the characters. It builds the current cell in cur and the
	/// current record in row, and inQuotes decides whether commas and line breaks are data or
	/// separators.
	/// </summary>
	static List<List<string>> Parse(string s)
	{
		var rows = new List<List<string>>();
		var row = new List<string>();
		var cur = new System.Text.StringBuilder();
		var inQuotes = false;
		for (var i = 0; i < s.Length; i++)
		{
			var ch = s[i];
			if (inQuotes)
			{
				// Inside quotes, a quote is either the first half of a doubled quote or the
				// closing quote.
				if (ch == '"')
				{
					if (i + 1 < s.Length && s[i + 1] == '"') { cur.Append('"'); i++; }   // escaped quote
					else inQuotes = false;
				}
				else cur.Append(ch);
				continue;
			}
			switch (ch)
			{
				// A quote opens quoting even in the middle of a cell, and the text around it is
				// kept. For example, ab"c,d"e yields the single cell abc,de.
				case '"': inQuotes = true; break;
				case ',': row.Add(cur.ToString()); cur.Clear(); break;
				case '\r' or '\n':
					// A line break ends the field and the record. CRLF and LF both; a lone CR too.
					if (ch == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
					// Every line break closes a record, even an empty one. Read later filters
					// those empty records out.
					row.Add(cur.ToString()); cur.Clear(); rows.Add(row); row = new();
					break;
				default: cur.Append(ch); break;
			}
		}
		// This flushes a last record that has no trailing line break. When the text ends in a line
		// break, both cur and row are empty, so no extra empty record is added.
		if (cur.Length > 0 || row.Count > 0) { row.Add(cur.ToString()); rows.Add(row); }
		return rows;
	}

	/// <summary>Empty-for-missing accessor, so a row reads cleanly.</summary>
	public static string Get(this Dictionary<string, string> row, string key) =>
		row.TryGetValue(key, out var v) ? v : "";

	/// <summary>
	/// The commas are removed as thousands separators before parsing with the invariant culture, so
	/// "1,234.50" gives 1234.50. The NumberStyles.Number flag also allows a sign and surrounding
	/// spaces.
	/// </summary>
	public static bool TryDecimal(string v, out decimal d) =>
		decimal.TryParse(v.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out d);

	/// <summary>
	/// Any other value, including "", "0", "no" and "false", reads as false.
	/// </summary>
	public static bool IsTrue(string v) =>
		v.Trim().ToLowerInvariant() is "1" or "y" or "yes" or "true";

	/// <summary>Write headers and rows as CSV, each value escaped into a spreadsheet-safe form.</summary>
	///
	/// Exports are opened by someone with Excel, so a value starting with <c>= @</c>, or with
	/// <c>+ -</c> when it is not a number, is prefixed with an apostrophe, which Excel treats as
	/// "text, not a formula". A number, even a negative one, is left as it is.
	///
	/// Line breaks force quoting too — an unquoted CR would split the record on import, so the escape
	/// has to cover every character Read() treats as a row boundary, not just the comma.
	public static string Write(IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
	{
		// AppendLine ends each record with the environment's newline. Read accepts both CRLF and
		// LF, so either form parses back.
		var b = new System.Text.StringBuilder();
		b.AppendLine(string.Join(',', headers.Select(Escape)));
		// Each row is joined as given, and nothing here checks it against the header count.
		foreach (var r in rows) b.AppendLine(string.Join(',', r.Select(Escape)));
		return b.ToString();
	}

	static string Escape(string v)
	{
		// A null cell is written as an empty field.
		v ??= "";
		// For example, "=SUM(A1)" becomes "'=SUM(A1)", "-abc" becomes "'-abc", and "-5" stays "-5"
		// because it parses as a number.
		if (v.Length > 0 && (v[0] is '=' or '@' || (v[0] is '+' or '-' && !decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out _)))) v = "'" + v;
		// A value with no comma, quote or line break needs no quoting and is returned bare,
		// including any apostrophe added above.
		if (!v.Contains(',') && !v.Contains('"') && !v.Contains('\n') && !v.Contains('\r')) return v;
		// Quotes inside the value are doubled, so a"b is written as "a""b", which Parse reads back
		// as a"b.
		return "\"" + v.Replace("\"", "\"\"") + "\"";
	}
}

/// <summary>One rejected row in a bulk import or opening-stock import.</summary>
public sealed record ImportError(int Line, string Message);

/// <summary>Outcome of a bulk import: how many rows were read, how many were created or updated.</summary>
public sealed record ImportResult(bool DryRun, int Rows, int Created, int Updated, IReadOnlyList<ImportError> Errors, string? DocumentNo = null)
{
	/// <summary>
	/// An import counts as successful only when no row was rejected, whatever the counts of created
	/// or updated rows.
	/// </summary>
	public bool Ok => Errors.Count == 0;
}

/// <summary>
/// Column names the importers accept, hung off the canonical field they stand for — the ERP-migration
/// answer to <c>required column 'sku' is missing</c>, which is true and unhelpful when the supplier's
/// file says <c>Item Code</c>.
///
/// Read case-insensitively (<see cref="Csv.Read"/> normalises), so every spelling here is what
/// actually lands in a sheet exported from someone else's POS — not a naming survey. Pass the map in
/// and the import pipeline does the rest: a recognised alias is renamed, and a column already present
/// under its canonical name is never overridden by an alias.
/// </summary>
public static class ImportAliases
{
	/// <summary>
	/// Build inverts the table into an alias-to-canonical lookup. If the same alias were listed
	/// under two fields, the later entry would win.
	/// </summary>
	static Dictionary<string, string> Build(params (string canonical, string[] aliases)[] map)
	{
		var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// The comparer is case-insensitive, but headers reach it already lower-cased by Normalise,
		// so the alias spellings here are written in the normalised form.
		foreach (var (canonical, aliases) in map)
			foreach (var a in aliases) d[a] = canonical;
		return d;
	}

	/// <summary>
	/// " (also accepted: item_code, plu)" for a canonical field — the other spellings the importer
	/// takes, so a message about a missing column names what actually has to change, not just `sku`.
	/// Empty for a field with none, never a dangling clause.
	/// </summary>
	public static string Hint(IReadOnlyDictionary<string, string> aliases, string canonical)
	{
		// The canonical name is matched exactly and the aliases are sorted. For example,
		// Hint(Barcodes, "pack_qty") gives " (also accepted: pack, pack_size, qty_per_pack,
		// units_per_pack)".
		var others = aliases.Where(kv => kv.Value == canonical).Select(kv => kv.Key).OrderBy(x => x).ToList();
		return others.Count == 0 ? "" : " (also accepted: " + string.Join(", ", others) + ")";
	}

	/// <summary>Item / product master. The names an export wanders onto when the ERP was someone else's.</summary>
	public static readonly IReadOnlyDictionary<string, string> Products = Build(
		("sku", new[] { "item_code", "itemcode", "product_code", "productcode", "item_no", "item_number", "article_no", "plu" }),
		("name", new[] { "item_name", "itemname", "product_name", "productname", "description", "item_description" }),
		("selling_price", new[] { "price", "sale_price", "sales_price", "sell_price", "selling_rate", "retail_price", "unit_price", "rate" }),
		("cost_price", new[] { "cost", "purchase_price", "buying_price", "cost_rate", "purchase_rate" }),
		("mrp", new[] { "max_retail_price", "list_price", "marked_price" }),
		("category", new[] { "category_name", "group", "department", "dept", "item_group" }),
		("sub_category", new[] { "subcategory", "sub_group", "subgroup" }),
		("unit", new[] { "uom", "unit_of_measure", "units" }),
		("tax", new[] { "tax_code", "vat", "tax_name" }),
		("barcodes", new[] { "barcode", "bar_code", "ean", "upc" }),
		("reorder_level", new[] { "reorder", "min_stock", "minimum_stock", "reorder_qty" }),
		("active", new[] { "is_active", "enabled" }));

	/// <summary>Opening stock. Account exports often call the on-hand column <c>stock</c> or <c>qty</c>.</summary>
	public static readonly IReadOnlyDictionary<string, string> OpeningStock = Build(
		("sku_or_barcode", new[] { "item_code", "itemcode", "product_code", "barcode", "bar_code", "plu" }),
		("quantity", new[] { "qty", "stock", "on_hand", "stock_qty", "quantity_on_hand", "opening_stock", "opening_qty", "closing_stock" }),
		("unit_cost", new[] { "cost", "cost_price", "purchase_price", "buying_price", "cost_rate" }),
		("batch_no", new[] { "batch", "batch_number", "lot_no", "lot" }),
		("expiry_date", new[] { "expiry", "exp_date", "expiry_dt", "expire_date" }));

	/// <summary>Customer master. Party / client are what many ERPs call a customer.</summary>
	public static readonly IReadOnlyDictionary<string, string> Customers = Build(
		("name", new[] { "customer_name", "customername", "party_name", "customer", "client_name" }),
		("code", new[] { "customer_code", "customer_id", "customerid", "cust_code", "account_no" }),
		("phone", new[] { "mobile", "mobile_no", "telephone", "contact_no", "phone_no", "tel", "contact_number" }),
		("email", new[] { "email_address", "e_mail", "mail" }),
		("address", new[] { "address_line", "address_1", "street" }),
		("tax_no", new[] { "vat_no", "vat_number", "tin", "tax_id", "tax_number" }),
		("credit_limit", new[] { "credit", "limit", "credit_amount" }),
		("payment_terms_days", new[] { "terms", "credit_days", "payment_terms" }));

	/// <summary>Price sheet — what a supplier actually sends. <c>Item Code</c> + <c>New Selling Price</c> is the realistic shape.</summary>
	public static readonly IReadOnlyDictionary<string, string> PriceSheet = Build(
		("sku", new[] { "sku_or_barcode", "item_code", "itemcode", "product_code", "barcode", "plu" }),
		("new_price", new[] { "new_selling_price", "new_rate", "selling_price", "price", "sale_price", "retail_price" }),
		("branch_code", new[] { "branch", "outlet", "store" }));

	/// <summary>Supplier master. Vendor is the word most accounting exports use.</summary>
	public static readonly IReadOnlyDictionary<string, string> Suppliers = Build(
		("name", new[] { "supplier_name", "suppliername", "vendor", "vendor_name", "party_name" }),
		("code", new[] { "supplier_code", "vendor_code", "supplier_id", "account_no" }),
		("phone", new[] { "mobile", "mobile_no", "telephone", "contact_no", "phone_no", "tel" }),
		("contact_person", new[] { "contact", "contact_name", "rep", "sales_rep" }),
		("email", new[] { "email_address", "e_mail", "mail" }),
		("tax_no", new[] { "vat_no", "vat_number", "tin", "tax_id" }),
		("payment_terms_days", new[] { "terms", "credit_days", "payment_terms" }));

	/// <summary>Barcode / alternate code.</summary>
	public static readonly IReadOnlyDictionary<string, string> Barcodes = Build(
		("sku", new[] { "item_code", "itemcode", "product_code", "plu" }),
		("barcode", new[] { "bar_code", "ean", "upc", "code" }),
		("pack_qty", new[] { "pack", "pack_size", "units_per_pack", "qty_per_pack" }));
}
