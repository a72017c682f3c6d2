/*
 * Holds one business's registration, address and default line settings for e-invoicing as a single
 * JSON text; the client secret and TIN are not part of it. Parse reads that text and ToJson writes
 * it back. Both use the same options, so keys are written in camel case, read in any letter case,
 * and null properties are left out of the written text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelsaTia.Application.Fiscal.MyInvois;

/// <summary>all the lhdn facing facts that are not the secret or the TIN (which ride the gateway row)</summary>
public sealed class MyInvoisConfig
{
    /// <summary>MyInvois Client ID (console.myinvois.hasil.gov.my)</summary>
    public string? ClientId { get; set; }
    /// <summary>API address to use instead of the authority's own (e.g. a stand-in on loopback); blank uses Dev/Production</summary>
    public string? ApiUrl { get; set; }
    /// <summary>true if this business sends through the integrating provider's own client (intermediary mode)</summary>
    public bool Intermediary { get; set; }

    public string? LegalName { get; set; }
    /// <summary>BRN: business registration number</summary>
    public string? Brn { get; set; }
    /// <summary>SST sales tax registration number, or exempt</summary>
    public string? Sst { get; set; }
    /// <summary>TTX tourism tax registration number, or exempt</summary>
    public string? Ttx { get; set; }

    /// <summary>MSIC trade classification code (5 digits)</summary>
    public string? Msic { get; set; }
    public string? MsicDescription { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? AddressLine3 { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    /// <summary>two digit state code, eg 14 for Wilayah Persekutuan</summary>
    public string? StateCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }

    /// <summary>classification code for the items we send (022 is &quot;others&quot;, the safe default)</summary>
    public string DefaultClassification { get; set; } = "022";
    /// <summary>UBL unit code for each line: C62 is piece/unit</summary>
    public string DefaultUnit { get; set; } = "C62";
    /// <summary>document version the body is built against</summary>
    public string DocumentVersion { get; set; } = "1.0";
    /// <summary>Free text reason printed when item is exempt</summary>
    public string? ExemptionReason { get; set; }
    /// <summary>
    /// Parse does not throw for blank input, a JSON null literal or malformed JSON; each of these
    /// gives a new object with the declared defaults, so a broken stored value reads as an unset
    /// config. Properties absent from the text keep their initializer values, eg DefaultUnit stays
    /// C62.
    /// </summary>
    public static MyInvoisConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<MyInvoisConfig>(json, Opts) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Null properties are left out, so passing this output to Parse gives back the same values,
    /// and unset fields stay absent from the stored text.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Opts);

    /// <summary>
    /// Both directions share these options, so a key written as legalName is found again on read,
    /// and case-insensitive matching also accepts LegalName from hand-written text.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
