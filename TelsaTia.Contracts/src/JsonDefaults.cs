/*
 * The one set of JSON settings shared by the API, the till's HTTP client, the outbox payloads and
 * the sync feed: web defaults (camelCase names, case-insensitive reads, numbers readable from
 * strings), enums as their integer codes, and reference cycles between entities ignored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelsaTia.Contracts;

public static class JsonDefaults
{
    /// <summary>Shared, read-only options. Copy them (new JsonSerializerOptions(Options)) to change any.</summary>
    public static JsonSerializerOptions Options { get; } = Create();

    /// <summary>Applies the shared settings to options owned by someone else (MVC, minimal APIs).</summary>
    public static void Configure(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        o.DictionaryKeyPolicy = null;
        o.PropertyNameCaseInsensitive = true;
        o.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        o.ReferenceHandler = ReferenceHandler.IgnoreCycles;
        o.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
    }

    private static JsonSerializerOptions Create()
    {
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Configure(o);
        o.MakeReadOnly(populateMissingResolver: true);
        return o;
    }
}
