/*
 * Turns one sale or refund into a UBL 2.1 JSON invoice for MyInvois and returns the serialized
 * payload with its hash. Build walks the sale lines in line-number order, turns each into an
 * invoice line, and meanwhile sums the totals and groups tax by type and rate. It then adds the
 * seller and buyer parties, the tax totals, the monetary totals and the header. Missing settings
 * and amount mismatches go into a problem list instead of stopping the build, so a payload is
 * returned even when problems exist. A credit note carries a placeholder where the original
 * invoice's UUID belongs, and AttachOriginal must replace it after Build and before sending; the
 * hash returned by Build covers the payload that still holds the placeholder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Fiscal.MyInvois;

/// <summary>
/// Builds one MyInvois document: the UBL 2.1 JSON invoice that IRBM validates.
/// <para>
/// OriginalUUID is written as a placeholder because queueing a second document for one sale
/// must not mint a second UUID; <see cref="AttachOriginal"/> fills it in at send time.
/// </para>
/// </summary>
public static class MyInvoisMapper
{
    /// <summary>Version tag of this payload layout.</summary>
    public const string SchemaVersion = "myinvois-ubl21-json-1.0";

    /// <summary>Stands in for the OriginalUUID until the original document exists in the cloud.</summary>
    public const string OriginalUuidPlaceholder = "%ORIGINAL_UUID%";

    /// <summary>
    /// The buyer TIN for a walk-in purchase with no TIN of its own. It goes together with the
    /// BRN value NA.
    /// </summary>
    public const string GeneralPublicTin = "EI00000000010";

    private const string NsInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private const string NsAggregate = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string NsBasic = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    private static readonly JsonSerializerOptions Out = new()
    {
        // /, No and & must reach the receiver as written
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Tax types a line may carry.</summary>
    private static readonly HashSet<string> TaxTypes = new(StringComparer.OrdinalIgnoreCase)
    { "01", "02", "03", "04", "05", "06", "E" };

    /// <summary>One UBL text element with attributes, the form MyInvois expects every leaf in.</summary>
    private static JsonArray V(string text, params (string name, string value)[] attrs)
    {
        // Puts the text under the "_" key, adds each attribute as a sibling property, and wraps
        // the object in a one-element array; for example, V("OTH", ("schemeID", "UN/ECE 5153"))
        // gives [{"_":"OTH","schemeID":"UN/ECE 5153"}].
        var node = new JsonObject { ["_"] = text };
        foreach (var (name, value) in attrs) node[name] = value;
        return new JsonArray(node);
    }

    /// <summary>
    /// One UBL numeric element: the value as a JSON number, with its attributes.
    /// </summary>
    private static JsonArray Num(decimal n, params (string name, string value)[] attrs)
    {
        // Same layout as V, except the value is written as an unquoted JSON number rather than a
        // string.
        var node = new JsonObject { ["_"] = n };
        foreach (var (name, value) in attrs) node[name] = value;
        return new JsonArray(node);
    }

    /// <summary>
    /// Every amount sent through Money is rounded to two places here, whatever rounding its caller
    /// already did.
    /// </summary>
    private static JsonArray Money(decimal n, string cur) => Num(R2(n), ("currencyID", cur));

    private static JsonArray Obj(JsonObject o) => new(o);

    /// <summary>
    /// Away-from-zero rounding sends 2.345 to 2.35 and -2.345 to -2.35, where banker's rounding
    /// would give 2.34.
    /// </summary>
    private static decimal R2(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Only the caller's value is trimmed; the fallback is returned exactly as passed.
    /// </summary>
    private static string Or(string? v, string fallback)
        => string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();

    // ------------------------------------------------------------------ buyer TIN
    /// <summary>
    /// The buyer TIN recorded in <c>TaxNo</c>: the TIN, then how MyInvois identifies the buyer.
    /// </summary>
    /// <returns>
    /// The TIN, the scheme (BRN, NRIC, PASSPORT or ARMY) and its number, and whether this is the
    /// General Public case. A TIN with nothing after the <c>|</c> means the buyer has no
    /// registration number to name (ID type BRN with NA).
    /// </returns>
    public static (string Tin, string Scheme, string Id, bool GeneralPublic) ParseBuyerIds(string? taxNo)
    {
        // Blank input gives the General Public case. Splitting with a limit of 2 keeps any later
        // '|' inside the ID part; for example, "C123|NRIC:900101" gives ("C123", "NRIC", "900101",
        // false), and "|X" falls through to General Public at the next check.
        if (string.IsNullOrWhiteSpace(taxNo)) return (GeneralPublicTin, "BRN", "NA", true);
        var value = taxNo.Split('|', 2, StringSplitOptions.TrimEntries);
        var tin = value[0];
        if (tin.Length == 0) return (GeneralPublicTin, "BRN", "NA", true);
        if (value.Length == 1 || value[1].Length == 0) return (tin, "BRN", "NA", false);
        var id = value[1];
        var colon = id.IndexOf(':');
        // Requiring colon > 0 means the part before the colon cannot be empty; an unknown scheme
        // such as "XYZ:1", or an empty number, drops to the last return, and the whole text
        // becomes a BRN value.
        if (colon > 0)
        {
            var kind = id[..colon].Trim().ToUpperInvariant();
            var number = id[(colon + 1)..].Trim();
            if (kind is "BRN" or "NRIC" or "PASSPORT" or "ARMY" && number.Length > 0)
                return (tin, kind, number, false);
        }
        return (tin, "BRN", id, false); // legacy "TIN|BRN" with no scheme prefix
    }

    // ------------------------------------------------------------------ payment means
    private static string PaymentCode(IEnumerable<SalePayment> payments)
    {
        // The largest payment decides the code. OrderByDescending is stable, so on a tie the
        // earlier payment wins; with no payments the method is null and the code is "08".
        var main = payments.OrderByDescending(p => p.Amount).FirstOrDefault()?.Method;
        return main switch
        {
            PaymentMethod.Cash => "01",
            PaymentMethod.Card => "03",
            PaymentMethod.EWallet => "04",
            _ => "08"                      // others
        };
    }

    // ------------------------------------------------------------------ build
    public static FiscalMapper.Built Build(Sale sale, FiscalBuildInput input)
    {
        // Nothing in Build throws for bad data; each check adds a message to problems, and the
        // caller receives the list together with the payload.
        var cfg = MyInvoisConfig.Parse(input.ConfigJson);
        var problems = new List<string>();
        var cur = "MYR";

        // The payload always states MYR; another business currency is only reported here and is
        // not converted.
        if (!string.Equals(input.CurrencyCode, "MYR", StringComparison.OrdinalIgnoreCase))
            problems.Add($"The business currency is {input.CurrencyCode}; MyInvois needs MYR in this release.");
        if (sale.Lines.Count == 0) problems.Add("The sale has no lines.");

        Need(input.Tin, "Taxpayer TIN", problems);
        Need(cfg.Brn, "Business registration number (BRN)", problems);
        Need(cfg.Msic, "MSIC activity code", problems);
        Need(cfg.AddressLine1, "Address line 1", problems);
        Need(cfg.PostalCode, "Postal code", problems);
        Need(cfg.City, "City", problems);
        Need(cfg.StateCode, "State code", problems);
        Need(cfg.Phone, "Phone number", problems);
        // The legal name from settings wins over the business name; Need then checks the result,
        // so the problem appears only when both are blank.
        var myName = Or(cfg.LegalName, input.BusinessName);
        Need(myName, "Registered business name", problems);

        // A credit note needs both the link to the original sale and the original document number;
        // the number is written into BillingReference further down.
        if (sale.Kind == SaleKind.CreditNote && sale.ReturnOfSaleId is null)
            problems.Add("A credit note must point at the original invoice.");
        if (sale.Kind == SaleKind.CreditNote && string.IsNullOrWhiteSpace(input.OriginalDocumentNo))
            problems.Add("The original invoice number for this credit note was not found.");

        var lines = new JsonArray();
        // tax subtotals group by rate+type
        var byTax = new SortedDictionary<(string Type, decimal Rate), (decimal Taxable, decimal Tax)>();

        // lineSum adds gross tax-inclusive amounts without rounding, so that it can be compared
        // with the bill total.
        decimal taxableSum = 0, taxSum = 0, allowanceSum = 0, lineSum = 0;
        // Sorting by LineNo makes the line order, and therefore the payload and its hash,
        // independent of how the collection is ordered.
        foreach (var l in sale.Lines.OrderBy(x => x.LineNo))
        {
            // A refund line reaches here with every value negative; the document states them positive.
            var gross = Math.Abs(l.LineTotal);
            var tax = Math.Abs(l.TaxAmount);
            // Net is the tax-exclusive amount; a refund line with LineTotal -10.60 and TaxAmount
            // -0.60 gives gross 10.60, tax 0.60 and net 10.00.
            var net = R2(gross - tax);
            var allowance = Math.Abs(l.DiscountAmount + l.BillDiscount);
            // The discount is scaled by net/gross to match the tax-exclusive amount: a discount of
            // 1.06 on net 10.00 and gross 10.60 becomes 1.00, so extExcl is 11.00; with zero gross
            // the discount is only rounded.
            var allowanceV = gross > 0 ? R2(allowance * net / gross) : R2(allowance);
            var extExcl = R2(net + allowanceV);

            var qty = Math.Abs(l.Quantity);
            // The unit price keeps four decimals: 11.00 over quantity 3 gives 3.6667, and 3.6667 ×
            // 3 = 11.0001 passes the 0.01 check. With zero quantity the price is the whole amount
            // and the check is skipped.
            var unitPrice = qty > 0 ? Math.Round(extExcl / qty, 4, MidpointRounding.AwayFromZero) : extExcl;
            if (qty > 0 && Math.Abs(unitPrice * qty - extExcl) > 0.01m)
                problems.Add($"Line {l.LineNo}: quantity x price does not match the line amount after rounding.");

            string? taxType = null;
            // The lookup uses the exact decimal rate. A valid mapping is used uppercased; an
            // invalid mapping is reported; an unmapped zero rate becomes "06"; an unmapped nonzero
            // rate is reported.
            if (input.TaxMap.TryGetValue(l.TaxRate, out var mapped) && TaxTypes.Contains(mapped.Trim())) taxType = mapped.Trim().ToUpperInvariant();
            else if (input.TaxMap.ContainsKey(l.TaxRate))
                problems.Add($"Tax rate {l.TaxRate:0.##}% maps to '{input.TaxMap[l.TaxRate]}', which is not a MyInvois tax type (01, 02, 03, 04, 05, 06 or E).");
            else if (l.TaxRate == 0) taxType = "06";
            else
                problems.Add($"Tax rate {l.TaxRate:0.##}% has no MyInvois tax type in the tax map (use 01 sales tax or 02 service tax, for example '6=02').");

            if (taxType == "E" && string.IsNullOrWhiteSpace(cfg.ExemptionReason))
                problems.Add("Tax type E (exempt) needs an exemption reason in the Malaysia settings.");

            // The "06" fallback lets the document still build after a tax-type problem has been
            // recorded.
            taxType ??= "06";
            // SortedDictionary orders its keys by type string and then by rate, so the tax
            // subtotals come out in a fixed order.
            var key = (taxType, l.TaxRate);
            var totals = byTax.TryGetValue(key, out var prev) ? prev : (0m, 0m);
            byTax[key] = (totals.Item1 + net, totals.Item2 + tax);

            taxableSum += net; taxSum += tax; allowanceSum += allowanceV; lineSum += gross;

            var category = new JsonObject { ["ID"] = V(taxType) };
            if (taxType == "E") category["TaxExemptionReason"] = V(cfg.ExemptionReason ?? "");
            category["TaxScheme"] = Obj(new JsonObject { ["ID"] = V("OTH", ("schemeID", "UN/ECE 5153"), ("schemeAgencyID", "6")) });

            // The quantity is made positive like the amounts, and the default unit code applies
            // when settings give none.
            var line = new JsonObject
            {
                ["ID"] = V(l.LineNo.ToString(CultureInfo.InvariantCulture)),
                ["InvoicedQuantity"] = Num(qty, ("unitCode", Or(cfg.DefaultUnit, "C62"))),
                ["LineExtensionAmount"] = Money(net, cur),
            };
            // An AllowanceCharge appears only for a positive discount; ChargeIndicator is a JSON
            // boolean false, not a text element.
            if (allowanceV > 0)
                line["AllowanceCharge"] = Obj(new JsonObject
                {
                    ["ChargeIndicator"] = new JsonArray(new JsonObject { ["_"] = false }),
                    ["AllowanceChargeReason"] = V("Discount"),
                    ["Amount"] = Money(allowanceV, cur)
                });
            line["TaxTotal"] = Obj(new JsonObject
            {
                ["TaxAmount"] = Money(tax, cur),
                ["TaxSubtotal"] = Obj(new JsonObject
                {
                    ["TaxableAmount"] = Money(net, cur),
                    ["TaxAmount"] = Money(tax, cur),
                    ["Percent"] = Num(l.TaxRate),
                    ["TaxCategory"] = Obj(category)
                })
            });
            line["Item"] = Obj(new JsonObject
            {
                ["CommodityClassification"] = Obj(new JsonObject
                {
                    ["ItemClassificationCode"] = V(Or(cfg.DefaultClassification, "022"), ("listID", "CLASS"))
                }),
                ["Description"] = V(string.IsNullOrWhiteSpace(l.Description) ? "Item" : l.Description.Trim())
            });
            // PriceAmount goes through Num instead of Money, so it keeps the four-decimal unit
            // price rather than being cut to two.
            line["Price"] = Obj(new JsonObject { ["PriceAmount"] = Num(unitPrice, ("currencyID", cur)) });
            line["ItemPriceExtension"] = Obj(new JsonObject { ["Amount"] = Money(extExcl, cur) });
            lines.Add(line);
        }

        // Net was rounded on each line, but tax was not, so these totals get one final rounding
        // here.
        taxableSum = R2(taxableSum);
        taxSum = R2(taxSum);
        allowanceSum = R2(allowanceSum);

        var billTotal = Math.Abs(sale.GrandTotal);

        // Both comparisons allow up to 0.01 of difference, and both use absolute values so that
        // refunds compare as positive.
        if (Math.Abs(lineSum - billTotal) > 0.01m)
            problems.Add($"Lines add up to {lineSum:N2} but the bill total is {billTotal:N2}.");
        if (Math.Abs(taxSum - Math.Abs(sale.TaxTotal)) > 0.01m)
            problems.Add($"Line tax adds up to {taxSum:N2} but the bill tax is {Math.Abs(sale.TaxTotal):N2}.");

        // ------------------------------------------------------------------ parties
        var supplier = Party(input.Tin ?? "", "BRN", Or(cfg.Brn, ""), Or(cfg.Sst, "NA"), Or(cfg.Ttx, "NA"),
            myName, cfg.Msic, cfg.MsicDescription, [cfg.AddressLine1, cfg.AddressLine2, cfg.AddressLine3],
            cfg.PostalCode, cfg.City, cfg.StateCode, cfg.Phone, cfg.Email);

        // the buyer's registration number: BRN, NRIC, PASSPORT or ARMY number, or NA to leave it unnamed
        var buyerIds = ParseBuyerIds(input.Customer?.TaxNo);
        var c = input.Customer;
        // General Public gets fixed NA identifiers, address and phone plus the constant TIN; a
        // named buyer uses the scheme and number from ParseBuyerIds and falls back to "Customer"
        // when no name exists.
        var customer = buyerIds.GeneralPublic
            ? Party(GeneralPublicTin, "BRN", "NA", "NA", null, "General Public", null, null, ["NA"], null, "NA", "17", "NA", c?.Email)
            : Party(buyerIds.Tin, buyerIds.Scheme, buyerIds.Id, "NA", null, Or(c?.Name ?? sale.CustomerName, "Customer"), null, null,
                SplitAddress(c?.Address), null, Or(null, "NA"), "17", Or(c?.Phone, "NA"), c?.Email);
        // Only a named buyer needs an address on file; General Public already has NA in its
        // address.
        if (!buyerIds.GeneralPublic)
        {
            if (string.IsNullOrWhiteSpace(c?.Address))
                problems.Add("This customer has a TIN but no address on file; MyInvois needs the buyer's address.");
        }

        var taxSub = new JsonArray();
        var grouped = new JsonArray();
        // Each (type, rate) key becomes one TaxSubtotal carrying that group's summed net and tax.
        foreach (var ((type, rate), tot) in byTax)
        {
            var scheme = new JsonObject
            {
                ["ID"] = V(type)
            };
            if (type == "E") scheme["TaxExemptionReason"] = V(cfg.ExemptionReason ?? "");
            scheme["TaxScheme"] = Obj(new JsonObject { ["ID"] = V("OTH", ("schemeID", "UN/ECE 5153"), ("schemeAgencyID", "6")) });
            grouped.Add(new JsonObject
            {
                ["TaxableAmount"] = Money(tot.Taxable, cur),
                ["TaxAmount"] = Money(tot.Tax, cur),
                ["TaxCategory"] = Obj(scheme)
            });
        }
        // The document holds a single TaxTotal: the overall tax plus every grouped subtotal.
        taxSub.Add(new JsonObject { ["TaxAmount"] = Money(taxSum, cur), ["TaxSubtotal"] = grouped });

        // Line extension and tax-exclusive amounts are both the net sum, while tax-inclusive and
        // payable are both net plus tax; for example, 10.00 plus 0.60 gives 10.60.
        var lmt = new JsonObject
        {
            ["LineExtensionAmount"] = Money(taxableSum, cur),
            ["TaxExclusiveAmount"] = Money(taxableSum, cur),
            ["TaxInclusiveAmount"] = Money(R2(taxableSum + taxSum), cur)
        };
        if (allowanceSum > 0)
            lmt["AllowanceTotalAmount"] = Money(allowanceSum, cur);
        lmt["PayableAmount"] = Money(R2(taxableSum + taxSum), cur);

        var isCn = sale.Kind == SaleKind.CreditNote;
        // A value that is not marked UTC is relabelled as UTC without any conversion, and then
        // IssueTime gets a "Z" suffix.
        var issued = sale.OccurredAtUtc.Kind == DateTimeKind.Utc ? sale.OccurredAtUtc : DateTime.SpecifyKind(sale.OccurredAtUtc, DateTimeKind.Utc);
        var invoice = new JsonObject
        {
            ["ID"] = V(sale.DocumentNo),
            ["IssueDate"] = V(issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ["IssueTime"] = V(issued.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z"),
            ["InvoiceTypeCode"] = V(isCn ? "02" : "01", ("listVersionID", Or(cfg.DocumentVersion, "1.0"))),
            ["DocumentCurrencyCode"] = V(cur),
            ["TaxCurrencyCode"] = V(cur)
        };
        // The UUID here is the placeholder constant, which AttachOriginal later finds by exact
        // text match.
        if (isCn)
            invoice["BillingReference"] = Obj(new JsonObject
            {
                ["InvoiceDocumentReference"] = Obj(new JsonObject
                {
                    ["UUID"] = V(OriginalUuidPlaceholder),
                    ["ID"] = V(input.OriginalDocumentNo ?? "")
                })
            });
        invoice["AccountingSupplierParty"] = Obj(new JsonObject { ["Party"] = Obj(supplier) });
        invoice["AccountingCustomerParty"] = Obj(new JsonObject { ["Party"] = Obj(customer) });
        invoice["PaymentMeans"] = Obj(new JsonObject { ["PaymentMeansCode"] = V(PaymentCode(sale.Payments)) });
        invoice["TaxTotal"] = taxSub;
        invoice["LegalMonetaryTotal"] = Obj(lmt);
        invoice["InvoiceLine"] = lines;

        // The three namespace keys sit beside Invoice at the top level of the JSON object.
        var root = new JsonObject
        {
            ["_D"] = NsInvoice,
            ["_A"] = NsAggregate,
            ["_B"] = NsBasic,
            ["Invoice"] = Obj(invoice)
        };

        var payload = root.ToJsonString(Out);
        // The hash is uppercase hex SHA-256 of the UTF-8 bytes of the exact serialized string, so
        // it changes whenever any character of the payload changes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        // billTotal and taxSum are positive even for a refund.
        return new FiscalMapper.Built(payload, hash, billTotal, taxSum, problems);
    }

    /// <summary>
    /// Splits a free-form buyer address into at most three address lines.
    /// </summary>
    private static string[] SplitAddress(string? address)
    {
        // For example, "12 Jalan A, Taman B; Kuala Lumpur\nSelangor" gives its first three
        // non-empty trimmed pieces, and the rest is dropped; a blank address gives ["NA"].
        if (string.IsNullOrWhiteSpace(address)) return ["NA"];
        return address
            .Split(['\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(3)
            .ToArray();
    }

    /// <summary>
    /// Builds one UBL party for either side: industry code, identifiers, postal address, legal name
    /// and contact.
    /// </summary>
    private static JsonObject Party(
        string tin, string idScheme, string idValue, string sst, string? ttx,
        string name, string? msic, string? msicDesc,
        string[] addr, string? postal, string city, string state,
        string? phone, string? email)
    {
        var p = new JsonObject();
        // The industry code is written only when an MSIC code is given, and the name attribute
        // falls back to "Business activity".
        if (!string.IsNullOrWhiteSpace(msic))
            p["IndustryClassificationCode"] = V(msic.Trim(), ("name", string.IsNullOrWhiteSpace(msicDesc) ? "Business activity" : msicDesc.Trim()));

        // TIN, the chosen registration scheme and SST are always present; TTX is added only when
        // non-null, which the seller always passes and the buyer never does.
        var ids = new JsonArray
        {
            new JsonObject { ["ID"] = V(tin, ("schemeID", "TIN")) },
            new JsonObject { ["ID"] = V(idValue, ("schemeID", idScheme)) },
            new JsonObject { ["ID"] = V(sst, ("schemeID", "SST")) }
        };
        if (ttx is not null)
            ids.Add(new JsonObject { ["ID"] = V(ttx, ("schemeID", "TTX")) });
        p["PartyIdentification"] = ids;

        var lines = new JsonArray();
        foreach (var l in addr.Where(x => !string.IsNullOrWhiteSpace(x)))
            lines.Add(new JsonObject { ["Line"] = V(l.Trim()) });
        // When no address line is left after skipping blanks, a single "NA" line keeps AddressLine
        // from being empty.
        if (lines.Count == 0) lines.Add(new JsonObject { ["Line"] = V("NA") });

        var pa = new JsonObject { ["CityName"] = V(Or(city, "NA")) };
        // PostalZone is left out entirely when there is no postal code, whereas city, state and
        // phone fall back to NA or "17".
        if (!string.IsNullOrWhiteSpace(postal)) pa["PostalZone"] = V(postal.Trim());
        pa["CountrySubentityCode"] = V(Or(state, "17"));
        pa["AddressLine"] = lines;
        pa["Country"] = Obj(new JsonObject
        {
            ["IdentificationCode"] = V("MYS", ("listID", "ISO3166-1"), ("listAgencyID", "6"))
        });
        p["PostalAddress"] = Obj(pa);

        p["PartyLegalEntity"] = Obj(new JsonObject { ["RegistrationName"] = V(Or(name, "NA")) });

        var contact = new JsonObject { ["Telephone"] = V(Or(phone, "NA")) };
        if (!string.IsNullOrWhiteSpace(email)) contact["ElectronicMail"] = V(email.Trim());
        p["Contact"] = Obj(contact);

        return p;
    }

    // ------------------------------------------------------------------ original uuid
    /// <summary>
    /// Puts the original invoice's UUID in a queued credit note, in place of the placeholder.
    /// </summary>
    public static string AttachOriginal(string payloadJson, string originalUuid)
    {
        // Every occurrence is replaced by ordinal match, and double quotes are removed from the
        // UUID so it cannot end the JSON string early. A payload with no placeholder, such as an
        // invoice or one already filled in, comes back unchanged.
        return payloadJson.Replace(OriginalUuidPlaceholder, originalUuid.Replace("\"", ""), StringComparison.Ordinal);
    }

    private static void Need(string? value, string what, List<string> problems)
    {
        // Blank or whitespace-only values count as missing, and the message names the setting in
        // the Malaysia e-invoicing settings.
        if (string.IsNullOrWhiteSpace(value))
            problems.Add($"{what} is not set in the Malaysia e-invoicing settings.");
    }
}
