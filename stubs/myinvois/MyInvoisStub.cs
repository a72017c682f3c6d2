// STAND-IN FOR THE MALAYSIAN TAX AUTHORITY'S MYINVOIS API. Not the real service and not part of the product.
//
// Only the three calls the gateway makes, kept in memory:
//   POST /connect/token                          client credentials in, a bearer token out
//   POST /api/v1.0/documentsubmissions           documents in; each whose hash matches is accepted with a uuid
//   GET  /api/v1.0/documents/{uuid}/details      Valid with a longId, or Invalid with the reason
// The one check it makes on a document: the supplier and buyer TINs must look like TINs
// (a letter prefix such as C, IG or EI, then 9 to 12 digits); otherwise the document is Invalid.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelsaTia.Stubs.MyInvois;

public static class MyInvoisStub
{
    private static readonly Regex Tin = new(@"^(C|D|E|F|J|IG|EI|FA|PT|TA|TC|TN|TR|TP|LE)\d{9,12}$");

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var tokens = new ConcurrentDictionary<string, bool>();
        var docs = new ConcurrentDictionary<string, string?>();   // uuid -> reason it is invalid, or null

        app.MapPost("/connect/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                return Results.Json(new { error = "invalid_client" }, statusCode: 400);
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        app.MapPost("/api/v1.0/documentsubmissions", async (HttpRequest req) =>
        {
            if (!Authorised(req, tokens)) return Results.StatusCode(401);
            using var body = await JsonDocument.ParseAsync(req.Body);
            var accepted = new List<object>();
            var rejected = new List<object>();
            foreach (var d in body.RootElement.GetProperty("documents").EnumerateArray())
            {
                var code = d.GetProperty("codeNumber").GetString();
                var bytes = Convert.FromBase64String(d.GetProperty("document").GetString()!);
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), d.GetProperty("documentHash").GetString(), StringComparison.OrdinalIgnoreCase))
                {
                    rejected.Add(new { invoiceCodeNumber = code, error = new { code = "BadArgument", message = "The document hash does not match the document." } });
                    continue;
                }
                var uuid = Guid.NewGuid().ToString("N")[..26].ToUpperInvariant();
                docs[uuid] = Check(Encoding.UTF8.GetString(bytes));
                accepted.Add(new { uuid, invoiceCodeNumber = code });
            }
            return Results.Json(new { submissionUid = Guid.NewGuid().ToString("N")[..26].ToUpperInvariant(), acceptedDocuments = accepted, rejectedDocuments = rejected }, statusCode: 202);
        });

        app.MapGet("/api/v1.0/documents/{uuid}/details", (string uuid, HttpRequest req) =>
        {
            if (!Authorised(req, tokens)) return Results.StatusCode(401);
            if (!docs.TryGetValue(uuid, out var reason)) return Results.NotFound();
            return reason is null
                ? Results.Json(new { uuid, status = "Valid", longId = "LONG" + uuid })
                : Results.Json(new
                {
                    uuid, status = "Invalid",
                    validationResults = new { status = "Invalid", validationSteps = new[] { new { status = "Invalid", name = "Step03-TIN Validator", error = new { code = "CF414", message = reason } } } }
                });
        });
        return app;
    }

    private static bool Authorised(HttpRequest req, ConcurrentDictionary<string, bool> tokens)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && tokens.ContainsKey(auth[7..]);
    }

    /// <summary>Null when both parties' TINs look right, else why not.</summary>
    private static string? Check(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var invoice = doc.RootElement.GetProperty("Invoice")[0];
        foreach (var side in new[] { "AccountingSupplierParty", "AccountingCustomerParty" })
        {
            var ids = invoice.GetProperty(side)[0].GetProperty("Party")[0].GetProperty("PartyIdentification");
            foreach (var id in ids.EnumerateArray())
            {
                var v = id.GetProperty("ID")[0];
                if (v.GetProperty("schemeID").GetString() == "TIN" && !Tin.IsMatch(v.GetProperty("_").GetString() ?? ""))
                    return $"{(side == "AccountingSupplierParty" ? "Supplier" : "Buyer")} TIN '{v.GetProperty("_").GetString()}' is not a valid TIN.";
            }
        }
        return null;
    }
}
